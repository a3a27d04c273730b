/*
 * Keeps the chosen element theme in memory only, with every method completing at once;
 * SetRequestedThemeAsync resets the stored theme to Default.
 */
using SyreTo.Winui3.Contracts.Services;

using Microsoft.UI.Xaml;

namespace SyreTo.Winui3.Services;

public class DefaultThemeSelectorService : IThemeSelectorService
{
    /// <summary>
    /// Starts as ElementTheme.Default, the enum's zero value, until SetThemeAsync changes it.
    /// </summary>
    private ElementTheme _theme;

    public ElementTheme Theme
        => _theme;

    public Task InitializeAsync()
        => Task.CompletedTask;

    public Task SetThemeAsync(ElementTheme theme)
    {
        _theme = theme;
        return Task.CompletedTask;
    }

    public Task SetRequestedThemeAsync()
    {
        _theme = ElementTheme.Default;
        return Task.CompletedTask;
    }
}
