/*
 * Shows a strip of thumbnails around CurrentImage. Setting CurrentImage, or a change in the scroll
 * viewer's width, starts a load that turns the measured width into a tile count, fetches that many
 * neighbours and binds them to ThumbnailRepeater. After binding, the current tile is highlighted
 * and scrolled to the middle. Neighbours come from SearchService under the NavigationContext
 * filter when both are set, otherwise from walking DatabaseService one image at a time. Hovering a
 * tile fades in one shared enlarged overlay, while taps and the arrow buttons only raise events
 * for the host.
 */
using SyreTo.Core.DataBase;
using SyreTo.Core.Services.Search;
using SyreTo.Winui3.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;

namespace SyreTo.Winui3.Controls;

public sealed partial class ThumbnailCarouselControl : UserControl
{
    /// <summary>
    /// Registered with a change callback, so every new CurrentImage value reloads the strip.
    /// </summary>
    public static readonly DependencyProperty CurrentImageProperty =
        DependencyProperty.Register(
            nameof(CurrentImage),
            typeof(SyreTo.Core.Models.ImageModel),
            typeof(ThumbnailCarouselControl),
            new PropertyMetadata(null, OnCurrentImageChanged));

    public SyreTo.Core.Models.ImageModel? CurrentImage
    {
        get => (SyreTo.Core.Models.ImageModel?)GetValue(CurrentImageProperty);
        set => SetValue(CurrentImageProperty, value);
    }

    private static void OnCurrentImageChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The refresh is not awaited; LoadAdjacentThumbnailsAsync catches its own errors.
        if (d is ThumbnailCarouselControl control)
            _ = control.RefreshAsync();
    }

    /// <summary>
    /// When this is null, loads do nothing; it is also the fallback neighbour source and is used to
    /// re-read a tapped image.
    /// </summary>
    public DatabaseService? DatabaseService { get; set; }
    public ISearchService? SearchService { get; set; }
    public GalleryNavigationContext? NavigationContext { get; set; }

    /// <summary>
    /// Layout math below assumes square tiles of this width plus this spacing, 54 pixels per tile.
    /// </summary>
    public const int TileWidthPixels = 48;
    public const int TileSpacingPixels = 6;

    private const double HoverScale = 4.0;
    private const int HoverInDurationMs = 140;
    private const int HoverOutDurationMs = 180;
    /// <summary>
    /// The overlay is a fixed 192-pixel square, four tile widths across.
    /// </summary>
    private const double OverlaySize = 192;

    private Microsoft.UI.Xaml.Controls.Border? _overlayBorder;
    private Microsoft.UI.Xaml.Controls.Image? _overlayImage;
    private Storyboard? _activeOverlaySb;
    /// <summary>
    /// Incremented by each load that gets past its null checks; a load binds its results only if
    /// the counter has not moved since it started.
    /// </summary>
    private int _loadVersion;

    public event EventHandler<SyreTo.Core.Models.ImageModel>? ImageTapped;
    public event EventHandler? PreviousRequested;
    public event EventHandler? NextRequested;

    public ThumbnailCarouselControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds the overlay once on first hover and reuses it afterwards; it is not hit-test visible,
    /// so the pointer still reaches the thumbnails beneath it.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Border EnsureOverlay()
    {
        if (_overlayBorder is not null)
            return _overlayBorder;

        _overlayImage = new Microsoft.UI.Xaml.Controls.Image
        {
            Width = OverlaySize,
            Height = OverlaySize,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill
        };

        _overlayBorder = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = OverlaySize,
            Height = OverlaySize,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            Background = (Brush)Application.Current.Resources["LayerOnMicaBaseAltFillColorDefaultBrush"],
            Child = _overlayImage,
            Opacity = 0,
            IsHitTestVisible = false
        };

        _overlayBorder.Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow();

        HoverOverlayCanvas.Children.Add(_overlayBorder);
        return _overlayBorder;
    }

    private void ThumbnailBorder_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not Microsoft.UI.Xaml.Controls.Border b
            || b.DataContext is not SyreTo.Core.Models.ImageModel)
        {
            return;
        }

        var overlay = EnsureOverlay();

        // Show the thumbnail's bitmap in the overlay
        if (b.Child is Microsoft.UI.Xaml.Controls.Image srcImg
            && srcImg.Source is BitmapImage bmp
            && _overlayImage is not null)
        {
            _overlayImage.Source = bmp;
        }

        // Center the overlay horizontally on the thumbnail and align its bottom with the thumbnail's bottom
        var thumbTransform = b.TransformToVisual(HoverOverlayCanvas);
        // Point (0,0) is the thumbnail's top-left corner in canvas coordinates.
        var centerXY = thumbTransform.TransformPoint(new Windows.Foundation.Point(0, 0));

        double centerX = centerXY.X + (TileWidthPixels / 2.0);
        double bottomY = centerXY.Y + TileWidthPixels;

        // For a tile at (100, 200): centerX 124 and bottomY 248 give overlayLeft 28 and overlayTop
        // 56, so the overlay rises 144 pixels above the tile.
        double overlayLeft = centerX - (OverlaySize / 2.0);
        double overlayTop = bottomY - OverlaySize;

        Canvas.SetLeft(overlay, overlayLeft);
        Canvas.SetTop(overlay, overlayTop);

        AnimateOverlayOpacity(overlay, 0, 1, HoverInDurationMs);
    }

    private void ThumbnailBorder_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (_overlayBorder is not null)
        {
            // Fading from the current opacity, not 1, avoids a jump when the pointer leaves before
            // the fade-in finishes.
            AnimateOverlayOpacity(_overlayBorder, _overlayBorder.Opacity, 0, HoverOutDurationMs);
        }
    }

    private void AnimateOverlayOpacity(
        Microsoft.UI.Xaml.Controls.Border overlay, double from, double to, int durationMs)
    {
        // Stopping the previous storyboard keeps a fade-in and a fade-out from running on the
        // overlay at the same time.
        _activeOverlaySb?.Stop();

        var anim = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = TimeSpan.FromMilliseconds(durationMs),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            EnableDependentAnimation = true
        };

        var sb = new Storyboard();
        sb.Children.Add(anim);
        Storyboard.SetTarget(anim, overlay);
        Storyboard.SetTargetProperty(anim, nameof(UIElement.Opacity));
        _activeOverlaySb = sb;
        sb.Begin();
    }

    public async Task RefreshAsync()
    {
        await LoadAdjacentThumbnailsAsync();
    }

    /// <summary>
    /// Errors from measuring or fetching are swallowed; binding happens in ApplyItemsSource, which
    /// is not awaited.
    /// </summary>
    private async Task LoadAdjacentThumbnailsAsync()
    {
        if (DatabaseService == null || CurrentImage == null)
            return;

        // Only the most recently started load may replace the items.
        int version = ++_loadVersion;

        try
        {
            double availableWidth = MeasureAvailableWidth();
            int maxThumbnails = CalculateMaxThumbnails(
                availableWidth, TileWidthPixels, TileSpacingPixels);

            var images = await FetchAdjacentImagesAsync(CurrentImage, maxThumbnails);
            // A newer load started during the fetch, so these results are discarded.
            if (version != _loadVersion)
                return;
            ApplyItemsSource(images);
        }
        catch (Exception)
        {
            // Swallow silently — carousel is non-critical
        }
    }

    /// <summary>
    /// Measures the available width from the ScrollViewer viewport.
    /// Falls back to a default when no width is available yet.
    /// </summary>
    internal double MeasureAvailableWidth()
    {
        // Takes the largest of the viewport width, the scroll viewer width and the root width
        // minus 60; with viewport 0, actual 0 and root 500 it returns 440.
        double width = 0;
        if (ThumbnailScrollViewer != null)
        {
            // Use viewport width (actual visible area), not the total content width
            width = Math.Max(width, ThumbnailScrollViewer.ViewportWidth);
            width = Math.Max(width, ThumbnailScrollViewer.ActualWidth);
        }
        if (CarouselRoot != null)
        {
            // Subtract the space taken by the scroll buttons
            const double reserved = 60;
            width = Math.Max(width, CarouselRoot.ActualWidth - reserved);
        }

        // A width of zero or less, as before layout, falls back to 1200.
        return width > 0 ? width : 1200;
    }

    /// <summary>
    /// Calculates how many thumbnails can fit, with 4 extra
    /// so we always have scrolling headroom, and never fewer than 9.
    /// </summary>
    internal static int CalculateMaxThumbnails(
        double availableWidth, int tileWidth, int tileSpacing)
    {
        // Per tile 54 pixels: 440 gives ceil(8.15)+4 = 13, 1200 gives 27, and 100 gives 6, which
        // the floor raises to 9.
        double per = tileWidth + tileSpacing;
        return Math.Max(9, (int)Math.Ceiling(availableWidth / per) + 4);
    }

    private async Task<List<SyreTo.Core.Models.ImageModel>> FetchAdjacentImagesAsync(
        SyreTo.Core.Models.ImageModel currentImage, int maxThumbnails)
    {
        // The current image takes one slot: 13 gives 6 before and 6 after, 10 gives 5 before and 4
        // after.
        int beforeCount = maxThumbnails / 2;
        int afterCount = maxThumbnails - beforeCount - 1;

        if (SearchService != null && NavigationContext != null)
        {
            var filter = NavigationContext.GetState();
            var result = await SearchService.GetAdjacentImagesAsync(
                currentImage.Id, filter, beforeCount, afterCount);
            var items = new List<SyreTo.Core.Models.ImageModel>(maxThumbnails);
            // Result is ordered earlier images, then the current one, then later images; either
            // side may be shorter near the ends.
            items.AddRange(result.Before);
            items.Add(currentImage);
            items.AddRange(result.After);
            return items;
        }

        var walkedImages = new List<SyreTo.Core.Models.ImageModel>(maxThumbnails);
        var before = new List<SyreTo.Core.Models.ImageModel>(beforeCount);
        // Fallback walk: each step asks for the neighbour of the previous result and stops at the
        // count or when no neighbour exists.
        var prev = await DatabaseService!.GetPreviousImageModelAsync(currentImage.Id);
        for (int i = 0; i < beforeCount && prev != null; i++)
        {
            // Inserting at the front keeps the earlier images in oldest-to-newest order ahead of
            // the current image.
            before.Insert(0, prev);
            prev = await DatabaseService.GetPreviousImageModelAsync(prev.Id);
        }
        walkedImages.AddRange(before);

        walkedImages.Add(currentImage);

        var next = await DatabaseService!.GetNextImageModelAsync(currentImage.Id);
        for (int i = 0; i < afterCount && next != null; i++)
        {
            walkedImages.Add(next);
            next = await DatabaseService.GetNextImageModelAsync(next.Id);
        }

        return walkedImages;
    }

    /// <summary>
    /// Runs as async void, so its delay and the highlighting after it sit outside the caller's try
    /// block.
    /// </summary>
    private async void ApplyItemsSource(List<SyreTo.Core.Models.ImageModel> items)
    {
        if (ThumbnailRepeater == null) return;

        ThumbnailRepeater.ItemsSource = items;

        // Waits for the repeater to create tile elements, since highlighting restyles only items
        // for which TryGetElement returns a Border.
        await Task.Delay(100);
        HighlightCurrentThumbnail();
        ScrollToCurrentThumbnail();
    }

    internal void HighlightCurrentThumbnail()
    {
        if (ThumbnailRepeater?.ItemsSourceView == null || CurrentImage == null)
            return;

        for (int i = 0; i < ThumbnailRepeater.ItemsSourceView.Count; i++)
        {
            if (ThumbnailRepeater.TryGetElement(i) is Microsoft.UI.Xaml.Controls.Border border)
            {
                var item = ThumbnailRepeater.ItemsSourceView.GetAt(i) as SyreTo.Core.Models.ImageModel;
                // Tiles match by Id, not by reference; the current tile gets the accent brush and
                // thickness 3, all others the card stroke and thickness 2.
                bool isCurrent = item != null && item.Id == CurrentImage.Id;
                border.BorderBrush = isCurrent
                    ? (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"]
                    : (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"];
                border.BorderThickness = new Thickness(isCurrent ? 3 : 2);
            }
        }
    }

    internal void ScrollToCurrentThumbnail()
    {
        if (ThumbnailScrollViewer == null || ThumbnailRepeater?.ItemsSourceView == null || CurrentImage == null)
            return;

        int currentIndex = FindCurrentImageIndex();
        if (currentIndex < 0) return;

        const int tileSize = TileWidthPixels + TileSpacingPixels; // 54
        // Centres the current tile: index 6 in a 440-wide viewer gives 324 - 220 + 27 = 131;
        // tileSize / 2 is integer division, and early tiles clamp to 0.
        double targetOffset = Math.Max(0, currentIndex * tileSize - ThumbnailScrollViewer.ActualWidth / 2 + tileSize / 2);
        ThumbnailScrollViewer.ChangeView(targetOffset, null, null);
    }

    /// <summary>
    /// Returns the index of the first item whose Id equals CurrentImage's, or -1 when nothing is
    /// bound or no item matches.
    /// </summary>
    internal int FindCurrentImageIndex()
    {
        if (ThumbnailRepeater?.ItemsSourceView == null || CurrentImage == null)
            return -1;

        for (int i = 0; i < ThumbnailRepeater.ItemsSourceView.Count; i++)
        {
            if (ThumbnailRepeater.ItemsSourceView.GetAt(i) is SyreTo.Core.Models.ImageModel item
                && item.Id == CurrentImage.Id)
            {
                return i;
            }
        }

        return -1;
    }

    private void ThumbnailScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Reloads only on a real width change to a positive width, so the tile count follows the
        // new width.
        if (e.NewSize.Width != e.PreviousSize.Width)
        {
            if (e.NewSize.Width > 0)
                _ = LoadAdjacentThumbnailsAsync();
        }
    }

    /// <summary>
    /// Taps on the current image are ignored; other tiles are re-read by Id and the event is raised
    /// only if that lookup returns a model.
    /// </summary>
    private async void ThumbnailBorder_Tapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.Controls.Border border
            && border.DataContext is SyreTo.Core.Models.ImageModel model
            && model.Id != CurrentImage?.Id
            && DatabaseService is not null)
        {
            SyreTo.Core.Models.ImageModel? fullModel =
                await DatabaseService.GetImageModelByIdAsync(model.Id);
            if (fullModel != null)
                ImageTapped?.Invoke(this, fullModel);
        }

        // Marked handled even when no event was raised, so the tap does not bubble to parent
        // elements.
        e.Handled = true;
    }

    /// <summary>
    /// The arrow buttons do not scroll; they ask the host to change CurrentImage, which then
    /// reloads the strip.
    /// </summary>
    private void BtnScrollLeft_Click(object sender, RoutedEventArgs e)
    {
        PreviousRequested?.Invoke(this, EventArgs.Empty);
    }

    private void BtnScrollRight_Click(object sender, RoutedEventArgs e)
    {
        NextRequested?.Invoke(this, EventArgs.Empty);
    }
}
