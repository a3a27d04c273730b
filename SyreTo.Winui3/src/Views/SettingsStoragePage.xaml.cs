/*
 * Page that resolves a SettingsViewModel from the app's services and then loads its markup.
 */
using SyreTo.Winui3.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SyreTo.Winui3.Views;

public sealed partial class SettingsStoragePage : Page
{
    public SettingsViewModel ViewModel { get; }

    public SettingsStoragePage()
    {
        // Assigned before InitializeComponent, so the property is already set while the markup
        // loads.
        ViewModel = App.GetService<SettingsViewModel>();
        this.InitializeComponent();
    }
}
