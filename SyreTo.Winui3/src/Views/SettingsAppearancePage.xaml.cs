/*
 * Appearance settings page that gets its view model from the app's service container before
 * loading its markup.
 */
using SyreTo.Winui3.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace SyreTo.Winui3.Views;

public sealed partial class SettingsAppearancePage : Page
{
    public SettingsViewModel ViewModel { get; }

    public SettingsAppearancePage()
    {
        ViewModel = App.GetService<SettingsViewModel>();
        InitializeComponent();
    }
}
