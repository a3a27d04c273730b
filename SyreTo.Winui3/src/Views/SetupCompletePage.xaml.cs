/*
 * Page that resolves a SettingsViewModel from the app's services and exposes it as ViewModel
 * before loading its markup.
 */
using SyreTo.Winui3.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace SyreTo.Winui3.Views;

public sealed partial class SetupCompletePage : Page
{
    public SettingsViewModel ViewModel { get; }

    public SetupCompletePage()
    {
        ViewModel = App.GetService<SettingsViewModel>();
        this.InitializeComponent();
    }
}
