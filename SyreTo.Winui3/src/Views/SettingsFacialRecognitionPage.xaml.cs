using System;
using Microsoft.UI.Xaml;

namespace SyreTo.Winui3.Views
{
    public sealed partial class SettingsFacialRecognitionPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        private bool isInitialized;

        public global::SyreTo.Winui3.ViewModels.SettingsViewModel ViewModel { get; }

        public SettingsFacialRecognitionPage()
        {
            ViewModel = App.GetService<global::SyreTo.Winui3.ViewModels.SettingsViewModel>();
            InitializeComponent();
            Loaded += SettingsFacialRecognitionPage_Loaded;
            Unloaded += SettingsFacialRecognitionPage_Unloaded;
        }

        private void SettingsFacialRecognitionPage_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            isInitialized = true;
        }

        private void SettingsFacialRecognitionPage_Unloaded(object sender, RoutedEventArgs e)
        {
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            isInitialized = false;
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!isInitialized || e is null) return;
            if (e.PropertyName is null) return;

            if (Array.IndexOf(trackedProperties, e.PropertyName) >= 0)
            {
                ShowSaveIndicator();
            }
        }

        private void ShowSaveIndicator()
        {
            try
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    SaveIndicator.Opacity = 0;
                    SaveIndicatorScale.ScaleX = 0.7;
                    SaveIndicatorScale.ScaleY = 0.7;
                    CheckmarkRotate.Angle = -15;

                    var showStoryboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();

                    var fadeIn = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(150),
                        EasingFunction = new Microsoft.UI.Xaml.Media.Animation.QuadraticEase
                        {
                            EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut
                        }
                    };
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(fadeIn, SaveIndicator);
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(fadeIn, "Opacity");
                    showStoryboard.Children.Add(fadeIn);

                    var scaleXIn = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
                    {
                        From = 0.7,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(400),
                        EasingFunction = new Microsoft.UI.Xaml.Media.Animation.BackEase
                        {
                            EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut,
                            Amplitude = 0.5
                        }
                    };
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(scaleXIn, SaveIndicatorScale);
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(scaleXIn, "ScaleX");
                    showStoryboard.Children.Add(scaleXIn);

                    var scaleYIn = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
                    {
                        From = 0.7,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(400),
                        EasingFunction = new Microsoft.UI.Xaml.Media.Animation.BackEase
                        {
                            EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut,
                            Amplitude = 0.5
                        }
                    };
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(scaleYIn, SaveIndicatorScale);
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(scaleYIn, "ScaleY");
                    showStoryboard.Children.Add(scaleYIn);

                    var rotateIn = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
                    {
                        From = -15,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(400),
                        EasingFunction = new Microsoft.UI.Xaml.Media.Animation.BackEase
                        {
                            EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut
                        }
                    };
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(rotateIn, CheckmarkRotate);
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(rotateIn, "Angle");
                    showStoryboard.Children.Add(rotateIn);

                    showStoryboard.Begin();

                    _ = System.Threading.Tasks.Task.Delay(2200).ContinueWith(_ =>
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            var hideStoryboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();

                            var fadeOut = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
                            {
                                From = 1,
                                To = 0,
                                Duration = TimeSpan.FromMilliseconds(600),
                                EasingFunction = new Microsoft.UI.Xaml.Media.Animation.QuadraticEase
                                {
                                    EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseIn
                                }
                            };
                            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(fadeOut, SaveIndicator);
                            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(fadeOut, "Opacity");
                            hideStoryboard.Children.Add(fadeOut);

                            var scaleXOut = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
                            {
                                From = 1,
                                To = 0.9,
                                Duration = TimeSpan.FromMilliseconds(600),
                                EasingFunction = new Microsoft.UI.Xaml.Media.Animation.QuadraticEase
                                {
                                    EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseIn
                                }
                            };
                            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(scaleXOut, SaveIndicatorScale);
                            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(scaleXOut, "ScaleX");
                            hideStoryboard.Children.Add(scaleXOut);

                            var scaleYOut = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
                            {
                                From = 1,
                                To = 0.9,
                                Duration = TimeSpan.FromMilliseconds(600),
                                EasingFunction = new Microsoft.UI.Xaml.Media.Animation.QuadraticEase
                                {
                                    EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseIn
                                }
                            };
                            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(scaleYOut, SaveIndicatorScale);
                            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(scaleYOut, "ScaleY");
                            hideStoryboard.Children.Add(scaleYOut);

                            hideStoryboard.Begin();
                        });
                    });
                });
            }
            catch (Exception ex)
            {
                Core.Logging.LiveGalleryLogger.Instance?.LogWarning(
                    $"Failed to show save indicator: {ex.Message}",
                    nameof(ShowSaveIndicator));
            }
        }
        private static readonly string[] trackedProperties = new[]
        {
            nameof(global::SyreTo.Winui3.ViewModels.SettingsViewModel.IsFacialRecognitionEnabled),
            nameof(global::SyreTo.Winui3.ViewModels.SettingsViewModel.FaceIdentityMatchingThreshold),
            nameof(global::SyreTo.Winui3.ViewModels.SettingsViewModel.FaceIdentityMatchingThresholdPercent),
            nameof(global::SyreTo.Winui3.ViewModels.SettingsViewModel.SelectedOnnxProcessingMode),
            nameof(global::SyreTo.Winui3.ViewModels.SettingsViewModel.SelectedOnnxGpuDeviceOption)
        };
    }
}
