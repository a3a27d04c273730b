/*
 * Shows one slideshow image fitted on a black background, with a key hint in the corner and a
 * pause or play glyph that briefly pops up in the centre. The window does not change slides
 * itself. It turns key presses on its root grid into the EscapePressed, TogglePauseRequested and
 * SlideNavigationRequested events for an owner to handle. The owner sends images back through
 * SetImageSource and triggers the glyph with ShowPauseOverlay or ShowPlayOverlay. Key input only
 * arrives while the grid has focus, so the grid takes focus again whenever the window is
 * activated.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;

namespace SyreTo.Winui3.Views
{
    public sealed class SlideshowFullscreenWindow : Window
    {
        private readonly Grid rootGrid;
        private readonly Image slideshowImage;

        private const string GlyphPause = "\uE769";
        private const string GlyphPlay = "\uE768";

        private readonly Border overlayContainer;
        private readonly FontIcon overlayIcon;
        private readonly ScaleTransform overlayScale;
        /// <summary>
        /// Holds the storyboard that is running so the next overlay call can stop it. It stays null
        /// until the first overlay is shown.
        /// </summary>
        private Storyboard? overlayStoryboard;

        public event EventHandler? EscapePressed;
        public event EventHandler<int>? SlideNavigationRequested;
        public event EventHandler? TogglePauseRequested;

        public SlideshowFullscreenWindow()
        {
            // IsTabStop lets the grid take keyboard focus. Without it, the grid's KeyDown handler
            // would never receive keys.
            rootGrid = new Grid
            {
                Background = new SolidColorBrush(Colors.Black),
                IsTabStop = true,
            };

            slideshowImage = new Image
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Stretch = Stretch.Uniform,
            };

            var hintTextBlock = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(16),
                Foreground = new SolidColorBrush(Colors.White),
                Opacity = 0.75,
                Text = "Esc to exit  │  Space to pause",
            };

            overlayIcon = new FontIcon
            {
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 320,
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };

            // The container starts fully transparent and ignores hit testing, so the hidden
            // overlay never blocks input. The centre transform origin makes the scale animation
            // grow outward from the middle rather than from the top-left corner.
            overlayContainer = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(160, 0, 0, 0)),
                CornerRadius = new CornerRadius(32),
                Padding = new Thickness(48, 32, 48, 32),
                IsHitTestVisible = false,
                Opacity = 0,
                RenderTransformOrigin = new Point(0.5, 0.5),
                Child = overlayIcon,
            };

            overlayScale = new ScaleTransform { ScaleX = 1, ScaleY = 1 };
            overlayContainer.RenderTransform = overlayScale;

            // The order of adding sets the stacking order: the image is at the back, the overlay
            // sits above it, and the hint text is on top.
            rootGrid.Children.Add(slideshowImage);
            rootGrid.Children.Add(overlayContainer);
            rootGrid.Children.Add(hintTextBlock);

            Content = rootGrid;
            rootGrid.KeyDown += SlideshowFullscreenWindow_KeyDown;
            Activated += SlideshowFullscreenWindow_Activated;
        }

        /// <summary>
        /// Returns false without any change when the window has no AppWindow; otherwise it switches
        /// the presenter to full screen and returns true.
        /// </summary>
        public bool TryEnterFullscreen()
        {
            if (AppWindow is null)
            {
                return false;
            }

            AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            return true;
        }

        public void SetImageSource(ImageSource? source)
        {
            slideshowImage.Source = source;
        }

        public void ShowPauseOverlay()
        {
            ShowOverlay(GlyphPause);
        }

        public void ShowPlayOverlay()
        {
            ShowOverlay(GlyphPlay);
        }

        private void ShowOverlay(string glyph)
        {
            // Stopping the previous storyboard lets a quick second toggle restart the animation
            // from the beginning. Otherwise two storyboards would animate the same scale and
            // opacity properties at once.
            overlayStoryboard?.Stop();

            overlayIcon.Glyph = glyph;
            // These starting values match each animation's first keyframe (opacity 0, scale 0.3),
            // so nothing flashes before the storyboard takes over.
            overlayContainer.Opacity = 0;
            overlayScale.ScaleX = 0.3;
            overlayScale.ScaleY = 0.3;

            var scaleAnimX = BuildScaleAnimation();
            var scaleAnimY = BuildScaleAnimation();
            var opacityAnim = BuildOpacityAnimation();

            Storyboard.SetTarget(scaleAnimX, overlayScale);
            Storyboard.SetTargetProperty(scaleAnimX, nameof(ScaleTransform.ScaleX));
            Storyboard.SetTarget(scaleAnimY, overlayScale);
            Storyboard.SetTargetProperty(scaleAnimY, nameof(ScaleTransform.ScaleY));
            Storyboard.SetTarget(opacityAnim, overlayContainer);
            Storyboard.SetTargetProperty(opacityAnim, nameof(Border.Opacity));

            overlayStoryboard = new Storyboard();
            overlayStoryboard.Children.Add(scaleAnimX);
            overlayStoryboard.Children.Add(scaleAnimY);
            overlayStoryboard.Children.Add(opacityAnim);
            // When the storyboard finishes, the overlay is hidden and the scale is put back to 1.
            overlayStoryboard.Completed += (s, e) =>
            {
                overlayContainer.Opacity = 0;
                overlayScale.ScaleX = 1;
                overlayScale.ScaleY = 1;
            };
            overlayStoryboard.Begin();
        }

        /// <summary>
        /// Both animation builders share these three keyframe times: 0 ms, 70 ms and 300 ms.
        /// </summary>
        private static readonly KeyTime T0 = KeyTime.FromTimeSpan(TimeSpan.Zero);
        private static readonly KeyTime T1 = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(70));
        private static readonly KeyTime T2 = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300));

        /// <summary>
        /// The glyph jumps to 0.3 scale and eases out to full size by 70 ms. It then speeds up to
        /// 2.2 scale by 300 ms, so it pops in and then seems to fly toward the viewer. A new
        /// animation is built for X and for Y because each needs its own target.
        /// </summary>
        private static DoubleAnimationUsingKeyFrames BuildScaleAnimation()
        {
            var anim = new DoubleAnimationUsingKeyFrames();
            anim.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = T0, Value = 0.3 });
            anim.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                KeyTime = T1,
                Value = 1.0,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
            anim.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                KeyTime = T2,
                Value = 2.2,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
            });
            return anim;
        }

        /// <summary>
        /// Opacity rises linearly from 0 to 1 over the first 70 ms, then fades back to 0 by 300 ms.
        /// The glyph is therefore fully opaque only near its natural size and has faded out as it
        /// grows large.
        /// </summary>
        private static DoubleAnimationUsingKeyFrames BuildOpacityAnimation()
        {
            var anim = new DoubleAnimationUsingKeyFrames();
            anim.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = T0, Value = 0.0 });
            anim.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = T1, Value = 1.0 });
            anim.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                KeyTime = T2,
                Value = 0.0,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
            });
            return anim;
        }

        /// <summary>
        /// Each recognised key is marked handled so it does not route further. Left, Up and PageUp
        /// send -1, while Right, Down and PageDown send +1. Any other key is left unhandled.
        /// </summary>
        private void SlideshowFullscreenWindow_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Escape)
            {
                EscapePressed?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            }

            if (e.Key == VirtualKey.Space)
            {
                TogglePauseRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            }

            if (e.Key == VirtualKey.Left || e.Key == VirtualKey.Up || e.Key == VirtualKey.PageUp)
            {
                SlideNavigationRequested?.Invoke(this, -1);
                e.Handled = true;
                return;
            }

            if (e.Key == VirtualKey.Right || e.Key == VirtualKey.Down || e.Key == VirtualKey.PageDown)
            {
                SlideNavigationRequested?.Invoke(this, 1);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Focuses the grid each time the Activated event fires, including when the user returns
        /// from another window, so that the keys keep reaching the KeyDown handler.
        /// </summary>
        private void SlideshowFullscreenWindow_Activated(object sender, WindowActivatedEventArgs args)
        {
            rootGrid.Focus(FocusState.Programmatic);
        }
    }
}
