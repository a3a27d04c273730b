/*
 * Page that takes its settings view model from the app's service container before building its
 * XAML, and starts an update check when the user clicks.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using SyreTo.Winui3.ViewModels;
using SyreTo.Winui3.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace SyreTo.Winui3.Views;

public sealed partial class SettingsStartupPage : Page
{
    public SettingsViewModel ViewModel { get; }

    public SettingsStartupPage()
    {
        // Set before InitializeComponent so XAML bindings to ViewModel find it already assigned.
        ViewModel = App.GetService<SettingsViewModel>();
        this.InitializeComponent();
    }

    private void OnCheckForUpdatesClick(object sender, RoutedEventArgs e)
    {
        // Passes this page's dispatcher queue and XAML root to the update check.
        UpdateManager.CheckForUpdates(this.DispatcherQueue, this.XamlRoot, false);
    }
}
