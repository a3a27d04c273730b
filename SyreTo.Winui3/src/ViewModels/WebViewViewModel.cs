namespace SyreTo.Winui3.ViewModels;

using Microsoft.Web.WebView2.Core;

using System;

using Windows.System;

#nullable enable

/// <summary>
/// ViewModel for a WebView-based content display with navigation support.
/// </summary>
/// <remarks>
/// This view model provides functionality for hosting and controlling embedded web content
/// within an application. It manages navigation events, loading state, and error handling,
/// exposing commands and properties suitable for data binding. The implementation relies
/// on an <see cref="SyreTo.Winui3.Contracts.Services.IWebViewService"/> abstraction for WebView operations,
/// enabling extensibility and testability.
/// </remarks>
public partial class WebViewViewModel : global::CommunityToolkit.Mvvm.ComponentModel.ObservableRecipient, global::SyreTo.Winui3.Contracts.ViewModels.INavigationAware
{
    /// <summary>
    /// Gets or sets the Source
    /// </summary>
    [global::CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    public partial global::System.Uri? Source { get; set; } = new global::System.Uri("https://docs.microsoft.com/windows/apps/");

    /// <summary>
    /// Gets or sets the IsLoading
    /// </summary>
    [global::CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    public partial bool IsLoading { get; set; } = true;

    /// <summary>
    /// Gets or sets the HasFailures
    /// </summary>
    [global::CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    public partial bool HasFailures { get; set; }

    /// <summary>
    /// Gets the WebViewService
    /// </summary>
    public global::SyreTo.Winui3.Contracts.Services.IWebViewService WebViewService { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="WebViewViewModel"/> for embedded web content navigation and management.
    /// </summary>
    /// <param name="webViewService">The service used to interact with the embedded web view.</param>
    public WebViewViewModel(global::SyreTo.Winui3.Contracts.Services.IWebViewService webViewService)
    {
        WebViewService = webViewService;
    }
    /// <summary>
    /// Handles navigation to the current page, initializing event handlers for navigation completion.
    /// </summary>
    /// <param name="parameter">The navigation parameter associated with this navigation event. Typically contains data passed from the previous
    /// page.</param>
    public void OnNavigatedTo(object parameter)
    {
        WebViewService.NavigationCompleted += OnNavigationCompleted;
    }
    /// <summary>
    /// Performs cleanup when navigating away from the current view.
    /// </summary>
    public void OnNavigatedFrom()
    {
        WebViewService.UnregisterEvents();
        WebViewService.NavigationCompleted -= OnNavigationCompleted;
    }
    /// <summary>
    /// Handles completion of a navigation operation and updates the navigation state accordingly.
    /// </summary>
    /// <param name="sender">The source of the event notification.</param>
    /// <param name="webErrorStatus">The web error status resulting from the completed navigation. Indicates whether the navigation succeeded or
    /// encountered an error.</param>
    private void OnNavigationCompleted(object? sender, CoreWebView2WebErrorStatus webErrorStatus)
    {
        IsLoading = false;
        BrowserBackCommand.NotifyCanExecuteChanged();
        BrowserForwardCommand.NotifyCanExecuteChanged();
        if (webErrorStatus != default)
        {
            HasFailures = true;
        }
    }
    [global::CommunityToolkit.Mvvm.Input.RelayCommandAttribute]
    private async global::System.Threading.Tasks.Task OpenInBrowser()
    {
        if (WebViewService.Source != null)
        {
            await Launcher.LaunchUriAsync(WebViewService.Source);
        }
    }
    [global::CommunityToolkit.Mvvm.Input.RelayCommandAttribute]
    private void Reload()
    {
        WebViewService.Reload();
    }
    [global::CommunityToolkit.Mvvm.Input.RelayCommandAttribute(CanExecute = "BrowserCanGoForward")]
    private void BrowserForward()
    {
        if (WebViewService.CanGoForward)
        {
            WebViewService.GoForward();
        }
    }
    private bool BrowserCanGoForward()
    {
        return WebViewService.CanGoForward;
    }
    [global::CommunityToolkit.Mvvm.Input.RelayCommandAttribute(CanExecute = "BrowserCanGoBack")]
    private void BrowserBack()
    {
        if (WebViewService.CanGoBack)
        {
            WebViewService.GoBack();
        }
    }
    private bool BrowserCanGoBack()
    {
        return WebViewService.CanGoBack;
    }
    [global::CommunityToolkit.Mvvm.Input.RelayCommandAttribute]
    private void OnRetry()
    {
        HasFailures = false;
        IsLoading = true;
        WebViewService?.Reload();
    }
}
