using Microsoft.UI.Xaml;

namespace SyreTo.Winui3.Contracts.Services;

/// <summary>Holds the app theme that the settings page picks and startup applies.</summary>
public interface IThemeSelectorService
{
    ElementTheme Theme { get; }

    Task SetThemeAsync(ElementTheme theme);

    Task SetRequestedThemeAsync();
}
