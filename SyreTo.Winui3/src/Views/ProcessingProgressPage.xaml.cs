/*
 * Resolves its view model from the app's service container and, on arrival, initializes it before
 * possibly showing a worker-connected banner. Buttons open the media folders page or ask the shell
 * page for its change-mode dialog. On leaving, it sets the view model's priority to the saved
 * background processing priority when the two differ. Each async void handler catches its own
 * exceptions and logs them, because an exception escaping an async void method reaches no caller.
 */
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Winui3.Contracts.Services;
using SyreTo.Winui3.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace SyreTo.Winui3.Views;

public sealed partial class ProcessingProgressPage : Page
{
    public SyreTo.Winui3.ViewModels.ProcessingProgressViewModel? ViewModel
    {
        get;
        private set;
    }

    public ProcessingProgressPage()
    {
        InitializeComponent();
        ViewModel = App.GetService<ProcessingProgressViewModel>();
        // Bindings resolve against the page itself, so binding paths go through ViewModel.
        DataContext = this;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (ViewModel != null)
        {
            try
            {
                // Both calls resume on the UI thread.
                await ViewModel.InitializeAsync();
                await ViewModel.ShowWorkerConnectedBannerIfRunningAsync();
            }
            catch (Exception ex)
            {
                var app = (App)Application.Current;
                // The error is logged only when the host exists; otherwise it is swallowed.
                if (app.Host != null)
                {
                    app.Host.Services.GetRequiredService<ILiveGalleryLogger>().LogError(ex, "Failed to initialize ProcessingProgressViewModel");
                }
            }
        }
    }

    private void OnNavigateToSettingsClick(object sender, RoutedEventArgs e)
    {
        var navigationService = App.GetService<INavigationService>();
        // The navigation key is the view model's full type name, not the page's.
        navigationService.NavigateTo(typeof(MediaFoldersViewModel).FullName!);
    }

    private async void OnChangeModeClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var shellPage = (App.MainWindow?.Content as ShellPage);
            if (shellPage != null)
            {
                await shellPage.ShowChangeModeDialogAsync();
            }
        }
        catch (Exception ex)
        {
            var app = (App)Application.Current;
            if (app.Host != null)
            {
                app.Host.Services.GetRequiredService<ILiveGalleryLogger>().LogError(ex, "Failed to show Change Mode dialog from ProcessingProgressPage");
            }
        }
    }

    protected override async void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        try
        {
            var liveGalleryManager = App.GetService<SyreTo.Core.Services.LiveGalleryManager>();
            var settingsPriority = liveGalleryManager.LiveGallerySettings.BackgroundProcessingPriority;
            // The priority is set only when it differs from the saved setting, so leaving the page
            // usually costs nothing.
            if (ViewModel?.CurrentPriority != settingsPriority)
            {
                // Nothing after this await touches UI, so resuming off the UI thread is
                // acceptable.
                await ViewModel.SetPriorityAsync(settingsPriority).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            var app = (App)Application.Current;
            if (app.Host != null)
            {
                app.Host.Services.GetRequiredService<ILiveGalleryLogger>().LogError(ex, "Failed to drop priority on navigation away");
            }
        }
    }
}
