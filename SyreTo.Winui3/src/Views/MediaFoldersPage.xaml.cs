/*
 * Code-behind for the media folders page: it lists the view model's root directories, lets the
 * user add one by folder picker or by pressing Enter, and opens the processing status page. On
 * load it refreshes the directory list. Only after that does it subscribe to the collection, so
 * every later add or remove plays a short save-confirmation animation. Failures in the handlers
 * are logged rather than thrown. A failed load is also shown to the user in a dialog.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.Storage.Pickers;
using WinRT.Interop;
using SyreTo.Winui3.ViewModels;
using SyreTo.Core.Logging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace SyreTo.Winui3.Views;

public sealed partial class MediaFoldersPage : Page
{
    /// <summary>
    /// False until the first refresh finishes. While false, the collection-changed handler returns
    /// early and no save indicator is shown.
    /// </summary>
    private bool _isInitialized;

    public MediaFoldersViewModel ViewModel { get; }

    /// <summary>
    /// The view model is taken from the app's service container before InitializeComponent runs, so
    /// it is already set when the markup and handlers read it.
    /// </summary>
    public MediaFoldersPage()
    {
        ViewModel = App.GetService<MediaFoldersViewModel>();
        InitializeComponent();
        Loaded += MediaFoldersPage_Loaded;
    }

    /// <summary>
    /// This handler is async void, so every exception must be caught here or it would escape to the
    /// dispatcher. The order matters: refresh first, then set the flag, then subscribe. That way
    /// the refresh filling RootDirectories does not trigger the indicator.
    /// </summary>
    private async void MediaFoldersPage_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            LiveGalleryLogger.Instance?.LogDebug($"MediaFoldersPage_Loaded - START");
            LiveGalleryLogger.Instance?.LogDebug($"MediaFoldersPage_Loaded - About to call RefreshRootDirectoriesAsync. Current RootDirectories.Count = {ViewModel.RootDirectories.Count}");
            await ViewModel.RefreshRootDirectoriesAsync();
            LiveGalleryLogger.Instance?.LogDebug($"MediaFoldersPage_Loaded - After RefreshRootDirectoriesAsync. RootDirectories.Count = {ViewModel.RootDirectories.Count}");
            _isInitialized = true;

            ViewModel.RootDirectories.CollectionChanged += RootDirectories_CollectionChanged;
        }
        catch (Exception ex)
        {
            LiveGalleryLogger.Instance?.LogError(ex, "Error loading MediaFoldersPage");
            // Showing the dialog can itself throw. That second failure is swallowed, because the
            // original error has already been logged.
            try
            {
                var dialog = new ContentDialog
                {
                    Title = "Error Loading Media Folders",
                    Content = $"Failed to load media folders from database:\n\n{ex.Message}\n\nCheck the logs for more details.",
                    CloseButtonText = "OK"
                };
                // A WinUI 3 ContentDialog needs a XamlRoot before ShowAsync, or it has nowhere to
                // appear.
                dialog.XamlRoot = this.XamlRoot;
                await dialog.ShowAsync();
            }
            catch { }
        }
    }

    /// <summary>
    /// Any change to the collection triggers the indicator: add, remove, replace or reset alike.
    /// </summary>
    private void RootDirectories_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        ShowSaveIndicator();
    }

    private void ShowSaveIndicator()
    {
        try
        {
            // The work is queued on the page's dispatcher, so the storyboards are built and
            // started on the UI thread. This holds even if the collection is changed from another
            // thread.
            DispatcherQueue.TryEnqueue(() =>
            {
                var sb = new Storyboard();

                // Start values are reset each time, so a second save during the fade-out restarts
                // from the same small, tilted, invisible pose.
                SaveIndicator.Opacity = 0;
                SaveIndicatorScale.ScaleX = 0.7;
                SaveIndicatorScale.ScaleY = 0.7;
                CheckmarkRotate.Angle = -15;

                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromSeconds(0.15),
                    EasingFunction = new Microsoft.UI.Xaml.Media.Animation.QuadraticEase
                    {
                        EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut
                    }
                };
                Storyboard.SetTarget(fadeIn, SaveIndicator);
                Storyboard.SetTargetProperty(fadeIn, "Opacity");
                sb.Children.Add(fadeIn);

                // BackEase with amplitude 0.5 overshoots slightly past scale 1 and settles back,
                // which gives a small pop. The fade-in takes 0.15 s; scale and rotation take 0.4
                // s.
                var scaleXIn = new DoubleAnimation
                {
                    From = 0.7,
                    To = 1,
                    Duration = TimeSpan.FromSeconds(0.4),
                    EasingFunction = new Microsoft.UI.Xaml.Media.Animation.BackEase
                    {
                        EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut,
                        Amplitude = 0.5
                    }
                };
                Storyboard.SetTarget(scaleXIn, SaveIndicatorScale);
                Storyboard.SetTargetProperty(scaleXIn, "ScaleX");
                sb.Children.Add(scaleXIn);

                var scaleYIn = new DoubleAnimation
                {
                    From = 0.7,
                    To = 1,
                    Duration = TimeSpan.FromSeconds(0.4),
                    EasingFunction = new Microsoft.UI.Xaml.Media.Animation.BackEase
                    {
                        EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut,
                        Amplitude = 0.5
                    }
                };
                Storyboard.SetTarget(scaleYIn, SaveIndicatorScale);
                Storyboard.SetTargetProperty(scaleYIn, "ScaleY");
                sb.Children.Add(scaleYIn);

                // The checkmark turns from -15 degrees to upright over the same 0.4 s as the
                // scale.
                var checkmarkRotate = new DoubleAnimation
                {
                    From = -15,
                    To = 0,
                    Duration = TimeSpan.FromSeconds(0.4),
                    EasingFunction = new Microsoft.UI.Xaml.Media.Animation.BackEase
                    {
                        EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut
                    }
                };
                Storyboard.SetTarget(checkmarkRotate, CheckmarkRotate);
                Storyboard.SetTargetProperty(checkmarkRotate, "Angle");
                sb.Children.Add(checkmarkRotate);

                sb.Begin();

                // The 2200 ms delay counts from Begin. Since the entrance lasts 0.4 s, the
                // indicator stays fully visible for about 1.8 s. It then fades over 0.6 s and is
                // gone about 2.8 s after the change. ContinueWith runs off the UI thread, so the
                // fade-out is queued on the dispatcher again.
                System.Threading.Tasks.Task.Delay(2200).ContinueWith(_ =>
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        var sbOut = new Storyboard();

                        var fadeOut = new DoubleAnimation
                        {
                            From = 1,
                            To = 0,
                            Duration = TimeSpan.FromSeconds(0.6),
                            EasingFunction = new Microsoft.UI.Xaml.Media.Animation.QuadraticEase
                            {
                                EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseIn
                            }
                        };
                        Storyboard.SetTarget(fadeOut, SaveIndicator);
                        Storyboard.SetTargetProperty(fadeOut, "Opacity");
                        sbOut.Children.Add(fadeOut);

                        // On the way out it shrinks only to 0.9, not back to 0.7. The next show
                        // resets the scale to 0.7 anyway.
                        var scaleXOut = new DoubleAnimation
                        {
                            From = 1,
                            To = 0.9,
                            Duration = TimeSpan.FromSeconds(0.6),
                            EasingFunction = new Microsoft.UI.Xaml.Media.Animation.QuadraticEase
                            {
                                EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseIn
                            }
                        };
                        Storyboard.SetTarget(scaleXOut, SaveIndicatorScale);
                        Storyboard.SetTargetProperty(scaleXOut, "ScaleX");
                        sbOut.Children.Add(scaleXOut);

                        var scaleYOut = new DoubleAnimation
                        {
                            From = 1,
                            To = 0.9,
                            Duration = TimeSpan.FromSeconds(0.6),
                            EasingFunction = new Microsoft.UI.Xaml.Media.Animation.QuadraticEase
                            {
                                EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseIn
                            }
                        };
                        Storyboard.SetTarget(scaleYOut, SaveIndicatorScale);
                        Storyboard.SetTargetProperty(scaleYOut, "ScaleY");
                        sbOut.Children.Add(scaleYOut);

                        sbOut.Begin();
                    });
                });
            });
        }
        catch (Exception ex)
        {
            // This only catches exceptions thrown by the outer TryEnqueue call. Errors inside the
            // queued lambdas run later and are not caught here.
            LiveGalleryLogger.Instance?.LogWarning($"Failed to show save indicator animation: {ex.Message}");
        }
    }

    private async void OnBrowseSourceDirectoryClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // On desktop WinUI 3 the picker needs at least one file type filter entry. It also
            // needs an owner window, which is attached below before it is shown.
            var folderPicker = new FolderPicker
            {
                SuggestedStartLocation = PickerLocationId.PicturesLibrary,
                FileTypeFilter = { "*" }
            };

            // The handle of the main window is bound to the picker. Without it,
            // PickSingleFolderAsync cannot show the dialog from a desktop app.
            var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
            InitializeWithWindow.Initialize(folderPicker, hwnd);

            var folder = await folderPicker.PickSingleFolderAsync();
            // The result is null when the user cancels, and then nothing changes.
            if (folder != null)
            {
                // The chosen path goes into NewRootDirectory, so the same add command used by the
                // text box adds it. The checks run after the path is assigned, so they judge the
                // new value.
                ViewModel.NewRootDirectory = folder.Path;
                if (ViewModel.CanAddRootDirectory && ViewModel.AddRootDirectoryCommand != null &&
                    ViewModel.AddRootDirectoryCommand.CanExecute(null))
                {
                    ViewModel.AddRootDirectoryCommand.Execute(null);
                }
            }
        }
        catch (Exception ex)
        {
            LiveGalleryLogger.Instance?.LogError(ex, "Error browsing for source directory");
        }
    }

    /// <summary>
    /// Only Enter is handled, and only when the add command can run. In every other case Handled
    /// stays false and the key passes through unchanged.
    /// </summary>
    private void OnAddSourceDirectoryKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter && ViewModel.CanAddRootDirectory &&
            ViewModel.AddRootDirectoryCommand != null &&
            ViewModel.AddRootDirectoryCommand.CanExecute(null))
        {
            ViewModel.AddRootDirectoryCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnNavigateToProcessingStatusClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Frame is null when the page is not hosted in a Frame. Navigation is then skipped and
            // the problem is logged.
            if (this.Frame != null)
            {
                this.Frame.Navigate(typeof(ProcessingProgressPage));
                LiveGalleryLogger.Instance?.LogInformation("Navigated to Processing Status page from MediaFoldersPage.");
            }
            else
            {
                LiveGalleryLogger.Instance?.LogError("Navigation failed: Frame is null.");
            }
        }
        catch (Exception ex)
        {
            LiveGalleryLogger.Instance?.LogError(ex, "Failed to navigate to Processing Status page.");
        }
    }
}
