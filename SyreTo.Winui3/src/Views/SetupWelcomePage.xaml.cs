/*
 * Page that resolves a SettingsViewModel through App.GetService and exposes it as ViewModel before
 * InitializeComponent loads the markup.
 */
using SyreTo.Winui3.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace SyreTo.Winui3.Views;

public sealed partial class SetupWelcomePage : Page
{
    public SettingsViewModel ViewModel { get; }

    public SetupWelcomePage()
    {
        ViewModel = App.GetService<SettingsViewModel>();
        this.InitializeComponent();
    }
}
