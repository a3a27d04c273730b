/*
 * A hidden debug settings page that lets a tester push a sample exception through the global
 * handler and its dialog, and that flashes a checkmark when a tracked view-model property changes.
 * The constructor resolves the view model and wires the Loaded and Unloaded events. Loaded
 * subscribes to PropertyChanged and sets _isInitialized, and Unloaded undoes both, so the
 * indicator only reacts while the page is loaded. Each tracked change queues a pop-in storyboard
 * on the page's dispatcher, and when that storyboard completes it waits 1.5 s and then queues a
 * separate fade-out.
 */
using SyreTo.Winui3.Dialogs;
using SyreTo.Winui3.Infrastructure;
using SyreTo.Winui3.ViewModels;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

using System;
using System.Threading.Tasks;

namespace SyreTo.Winui3.Views;

/// <summary>
///     A hidden debug tab that exists purely to surface the global exception handling for visual
///     testing. Two affordances:
///     (1) a button that writes a test exception to disk via
///     <c>GlobalExceptionHandler.WriteExceptionToDisk</c> and then shows it in the
///     unhandled exception dialog.
///     (2) a toggle bound to <c>SettingsViewModel.ForceUserFacingExceptionHandler</c> for testing.
/// </summary>
public sealed partial class SettingsDebugPage : Page
{
    /// <summary>
    ///     Properties that trigger save feedback when changed.
    /// </summary>
    private static readonly string[] TrackedProperties =
    [
        nameof(SettingsViewModel.ForceUserFacingExceptionHandler)
    ];

    public SettingsViewModel ViewModel { get; }

    /// <summary>
    ///     Tracks whether the page is visible and initialized for save indicator.
    /// </summary>
    private bool _isInitialized;

    public SettingsDebugPage()
    {
        // The view model is assigned before InitializeComponent, so the property already holds it
        // while the markup is being built.
        ViewModel = App.GetService<SettingsViewModel>();
        InitializeComponent();

        Loaded += SettingsDebugPage_Loaded;
        Unloaded += SettingsDebugPage_Unloaded;
    }

    private void SettingsDebugPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Attaching here rather than in the constructor pairs with the detach in Unloaded. A page
        // that is loaded again therefore holds exactly one subscription.
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        _isInitialized = true;
    }

    private void SettingsDebugPage_Unloaded(object sender, RoutedEventArgs e)
    {
        ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        _isInitialized = false;
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs? e)
    {
        // Events are skipped outside the loaded window, and also when the name is null, which
        // signals that all properties changed. An empty name passes this check but matches nothing
        // below.
        if (!_isInitialized ||
            e?.PropertyName is null)
        {
            return;
        }

        // IndexOf compares the strings for equality. "ForceUserFacingExceptionHandler" is found at
        // index 0 and shows the indicator, while any other name returns -1 and is ignored.
        if (Array.IndexOf(TrackedProperties, e.PropertyName) >= 0)
        {
            ShowSaveIndicator();
        }
    }

    /// <summary>
    ///     Creates a deliberate test exception, writes it to disk through
    ///     <see cref="GlobalExceptionHandler"/> and shows it in the unhandled exception dialog.
    /// </summary>
    private async void ThrowTestExceptionButton_Click(object sender, RoutedEventArgs e)
    {
        InvalidOperationException testException =
            new("This is a deliberate test exception from SettingsDebugPage to exercise the global error handler.");

        // The returned log path is passed on so the dialog can point to the written file.
        string logFilePath =
            GlobalExceptionHandler.WriteExceptionToDisk(testException, "TestExceptionButton", false);

        // The dialog is shown on this page's XamlRoot. The handler is async void because it is an
        // event handler.
        await UnhandledExceptionDialog.ShowAsync(base.XamlRoot, testException, logFilePath);
    }

    #region Save Feedback

    private void ShowSaveIndicator()
    {
        // The animation is queued on the page's dispatcher so that the UI elements are touched
        // from that queue, whatever thread raised the property change.
        base.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
        {
            // Every start value is reset here: hidden, scale 0.7 and a -15 degree tilt. A repeated
            // trigger therefore restarts the pop-in from the beginning instead of from wherever
            // the last one stopped.
            SaveIndicator.Opacity = 0;

            // Reset transforms
            SaveIndicatorScale.ScaleX = 0.7;
            SaveIndicatorScale.ScaleY = 0.7;
            CheckmarkRotate.Angle = -15;

            Storyboard storyboard = new();

            // Fade in
            DoubleAnimation fadeIn = new()
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.15),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fadeIn, SaveIndicator);
            Storyboard.SetTargetProperty(fadeIn, "Opacity");
            storyboard.Children.Add(fadeIn);

            // Scale up
            DoubleAnimation scaleXIn = new()
            {
                From = 0.7,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.4),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }
            };
            // With an amplitude of 0.5, BackEase overshoots slightly past 1 before it settles,
            // which gives the pop effect.
            Storyboard.SetTarget(scaleXIn, SaveIndicatorScale);
            Storyboard.SetTargetProperty(scaleXIn, "ScaleX");
            storyboard.Children.Add(scaleXIn);

            DoubleAnimation scaleYIn = new()
            {
                From = 0.7,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.4),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }
            };
            Storyboard.SetTarget(scaleYIn, SaveIndicatorScale);
            Storyboard.SetTargetProperty(scaleYIn, "ScaleY");
            storyboard.Children.Add(scaleYIn);

            // Checkmark rotation
            DoubleAnimation rotateIn = new()
            {
                From = -15,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.4),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(rotateIn, CheckmarkRotate);
            Storyboard.SetTargetProperty(rotateIn, "Angle");
            storyboard.Children.Add(rotateIn);

            // Chain fade-out after pop-in completes
            storyboard.Completed += async (_, _) =>
            {
                await Task.Delay(1500);
                // The fade-out is queued on the dispatcher again, so the Opacity animation is
                // started from that queue after the delay.
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
                {
                    DoubleAnimation fadeOut = new()
                    {
                        From = 1,
                        To = 0,
                        Duration = TimeSpan.FromSeconds(0.3),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                    };
                    Storyboard.SetTarget(fadeOut, SaveIndicator);
                    Storyboard.SetTargetProperty(fadeOut, "Opacity");

                    Storyboard fadeOutStoryboard = new();
                    fadeOutStoryboard.Children.Add(fadeOut);
                    fadeOutStoryboard.Begin();
                });
            };

            storyboard.Begin();
        });
    }

    #endregion
}
