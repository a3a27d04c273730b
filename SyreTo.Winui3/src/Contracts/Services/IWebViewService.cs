using Microsoft.Web.WebView2.Core;

namespace SyreTo.Winui3.Contracts.Services;

/// <summary>Drives the embedded web view that WebViewViewModel shows.</summary>
public interface IWebViewService
{
    Uri? Source { get; }

    bool CanGoBack { get; }

    bool CanGoForward { get; }

    event EventHandler<CoreWebView2WebErrorStatus>? NavigationCompleted;

    void GoBack();

    void GoForward();

    void Reload();

    void UnregisterEvents();
}
