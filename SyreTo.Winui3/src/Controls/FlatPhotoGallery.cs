/*
 * Turns raw input on an ItemsRepeater inside a ScrollView into image-level events keyed by image
 * ID. OnApplyTemplate finds the two named template parts and attaches handlers to them. Each
 * handler walks up the visual tree from the event's original source to the nearest
 * FrameworkElement whose DataContext is a GalleryImageDisplayModel, then raises the matching
 * public event. Taps inside a CheckBox, and Space or Enter released on one, become selection
 * interactions carrying Ctrl and Shift state; other taps become ImageInvoked. The scroll helpers
 * read the ScrollView and fall back to the control's own size or zero when the part is missing.
 */
using System.Collections;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SyreTo.Core.Models;
using Windows.System;
using Windows.UI.Core;

namespace SyreTo.Winui3.Controls;

/// <summary>
/// ItemsRepeaterを使用したフラット型写真ギャラリーコントロール。
/// </summary>
public sealed class FlatPhotoGallery : Control
{
    /// <summary>
    /// The control template must give its ScrollView and ItemsRepeater these exact names; otherwise
    /// the fields below stay null and no input or scroll events are raised.
    /// </summary>
    private const string PartScrollViewer = "PART_ScrollViewer";
    private const string PartItemsRepeater = "PART_ItemsRepeater";

    /// <summary>
    /// Both are null until OnApplyTemplate finds the parts, so every method that reads them checks
    /// for null first.
    /// </summary>
    private ScrollView? scrollView;
    private ItemsRepeater? itemsRepeater;

    /// <summary>画像がタップされたときに発火。</summary>
    public event EventHandler<int>? ImageInvoked;

    /// <summary>チェックボックスでの選択操作時に発火。</summary>
    public event EventHandler<GallerySelectionInteractionEventArgs>? SelectionCheckboxInvoked;

    /// <summary>右クリックコンテキストメニュー要求時に発火。</summary>
    public event EventHandler<GalleryItemContextRequestedEventArgs>? ItemContextRequested;

    /// <summary>アイテム上のポインター状態変化時に発火。</summary>
    public event EventHandler<GalleryItemPointerStateChangedEventArgs>? ItemPointerStateChanged;

    /// <summary>スクロール位置が変わったときに発火。</summary>
    public event EventHandler? ScrollChanged;

    public IList? ItemsSource
    {
        get => (IList?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>
    /// Registered without a change callback, so setting this value runs no code in this class.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IList), typeof(FlatPhotoGallery),
            new PropertyMetadata(null));

    public double TopSpacerHeight
    {
        get => (double)GetValue(TopSpacerHeightProperty);
        set => SetValue(TopSpacerHeightProperty, value);
    }

    public static readonly DependencyProperty TopSpacerHeightProperty =
        DependencyProperty.Register(nameof(TopSpacerHeight), typeof(double), typeof(FlatPhotoGallery),
            new PropertyMetadata(0.0));

    public double BottomSpacerHeight
    {
        get => (double)GetValue(BottomSpacerHeightProperty);
        set => SetValue(BottomSpacerHeightProperty, value);
    }

    public static readonly DependencyProperty BottomSpacerHeightProperty =
        DependencyProperty.Register(nameof(BottomSpacerHeight), typeof(double), typeof(FlatPhotoGallery),
            new PropertyMetadata(0.0));

    public DataTemplate? ItemTemplate
    {
        get => (DataTemplate?)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    public static readonly DependencyProperty ItemTemplateProperty =
        DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(FlatPhotoGallery),
            new PropertyMetadata(null));

    public double TileSize
    {
        get => (double)GetValue(TileSizeProperty);
        set => SetValue(TileSizeProperty, value);
    }

    /// <summary>
    /// The 140 default is also what GetFirstVisibleImageIndex uses as tile width and as the base of
    /// row height.
    /// </summary>
    public static readonly DependencyProperty TileSizeProperty =
        DependencyProperty.Register(nameof(TileSize), typeof(double), typeof(FlatPhotoGallery),
            new PropertyMetadata(140.0));

    public FlatPhotoGallery()
    {
        DefaultStyleKey = typeof(FlatPhotoGallery);
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // The template can be applied more than once, so handlers are detached from the previous
        // parts before new ones are looked up; otherwise a re-applied template that returns the
        // same repeater would raise every event twice.
        if (itemsRepeater is not null)
        {
            itemsRepeater.Tapped -= ItemsRepeater_Tapped;
            itemsRepeater.RightTapped -= ItemsRepeater_RightTapped;
            itemsRepeater.PointerEntered -= ItemsRepeater_PointerEntered;
            itemsRepeater.PointerExited -= ItemsRepeater_PointerExited;
            itemsRepeater.KeyUp -= ItemsRepeater_KeyUp;
        }

        if (scrollView is not null)
        {
            scrollView.ViewChanged -= ScrollView_ViewChanged;
        }

        // The as casts yield null when a part is absent or of another type, so the control then
        // raises no events instead of throwing.
        scrollView = GetTemplateChild(PartScrollViewer) as ScrollView;
        itemsRepeater = GetTemplateChild(PartItemsRepeater) as ItemsRepeater;

        if (scrollView is not null)
        {
            // スクロール変化通知。
            scrollView.ViewChanged += ScrollView_ViewChanged;
        }

        if (itemsRepeater is not null)
        {
            itemsRepeater.Tapped += ItemsRepeater_Tapped;
            itemsRepeater.RightTapped += ItemsRepeater_RightTapped;
            itemsRepeater.PointerEntered += ItemsRepeater_PointerEntered;
            itemsRepeater.PointerExited += ItemsRepeater_PointerExited;
            itemsRepeater.KeyUp += ItemsRepeater_KeyUp;
        }
    }

    private void ScrollView_ViewChanged(ScrollView? sender, object args)
    {
        ScrollChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ItemsRepeater_Tapped(object sender, TappedRoutedEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        // The checkbox test comes first so that a tap on a tile's checkbox does not also raise
        // ImageInvoked; the tap is marked handled even when no image is found above it.
        if (IsFromCheckBox(source))
        {
            if (TryFindImageFromSource(source, out var checkboxImage))
            {
                // Modifier state is read from the current thread's keyboard at handling time;
                // HasFlag(Down) is true only while the key is held, whatever its lock state.
                var isCtrlPressed = InputKeyboardSource
                    .GetKeyStateForCurrentThread(VirtualKey.Control)
                    .HasFlag(CoreVirtualKeyStates.Down);
                var isShiftPressed = InputKeyboardSource
                    .GetKeyStateForCurrentThread(VirtualKey.Shift)
                    .HasFlag(CoreVirtualKeyStates.Down);

                var eventArgs = new GallerySelectionInteractionEventArgs(
                    checkboxImage.Id, isCtrlPressed, isShiftPressed);
                SelectionCheckboxInvoked?.Invoke(this, eventArgs);
            }
            e.Handled = true;
            return;
        }

        if (TryFindImageFromSource(source, out var image))
        {
            ImageInvoked?.Invoke(this, image.Id);
        }
    }

    /// <summary>
    /// Mirrors the checkbox branch of the tap handler for the keyboard: only Space or Enter
    /// released on a checkbox raises the selection event, and other keys pass through unhandled.
    /// </summary>
    private void ItemsRepeater_KeyUp(object sender, KeyRoutedEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        if (!IsFromCheckBox(source))
        {
            return;
        }

        if (e.Key != VirtualKey.Space && e.Key != VirtualKey.Enter)
        {
            return;
        }

        if (TryFindImageFromSource(source, out var image))
        {
            var isCtrlPressed = InputKeyboardSource
                .GetKeyStateForCurrentThread(VirtualKey.Control)
                .HasFlag(CoreVirtualKeyStates.Down);
            var isShiftPressed = InputKeyboardSource
                .GetKeyStateForCurrentThread(VirtualKey.Shift)
                .HasFlag(CoreVirtualKeyStates.Down);

            var eventArgs = new GallerySelectionInteractionEventArgs(
                image.Id, isCtrlPressed, isShiftPressed);
            SelectionCheckboxInvoked?.Invoke(this, eventArgs);
            // Handled is set only when an image was found, so a key on a checkbox outside any item
            // keeps routing.
            e.Handled = true;
        }
    }

    private void ItemsRepeater_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        if (TryFindImageFromSource(source, out var image))
        {
            // Uses the same test as TryFindImageFromSource, so it returns the same element whose
            // DataContext matched; that element is passed on as the target for the menu.
            var element = FindImageContainerElement(source);

            if (element is not null)
            {
                // WinUI3のItemsRepeaterでは、右クリック時にOriginalSourceが
                // アイテム内部の子要素になる場合があるため、親を遡ってコンテナを取得する。
                var eventArgs = new GalleryItemContextRequestedEventArgs(image.Id, element);
                ItemContextRequested?.Invoke(this, eventArgs);
            }
            e.Handled = true;
        }
    }

    private void ItemsRepeater_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        if (TryFindImageFromSource(source, out var image))
        {
            // Entered and exited events carry the same image ID, so a listener can pair them; a
            // pointer over space outside any item raises nothing.
            var eventArgs = new GalleryItemPointerStateChangedEventArgs(image.Id, true);
            ItemPointerStateChanged?.Invoke(this, eventArgs);
        }
    }

    private void ItemsRepeater_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        if (TryFindImageFromSource(source, out var image))
        {
            var eventArgs = new GalleryItemPointerStateChangedEventArgs(image.Id, false);
            ItemPointerStateChanged?.Invoke(this, eventArgs);
        }
    }

    /// <summary>
    /// The nearest matching ancestor wins, so a nested element with its own image DataContext
    /// shadows its container. On false, image is set to null and callers must read it only after a
    /// true result.
    /// </summary>
    private bool TryFindImageFromSource(DependencyObject source, out GalleryImageDisplayModel image)
    {
        DependencyObject? current = source;
        while (current is not null)
        {
            if (current is FrameworkElement fe && fe.DataContext is GalleryImageDisplayModel foundImage)
            {
                image = foundImage;
                return true;
            }
            current = VisualTreeHelper.GetParent(current);
        }

        image = null!;
        return false;
    }

    private FrameworkElement? FindImageContainerElement(DependencyObject source)
    {
        DependencyObject? current = source;
        while (current is not null)
        {
            if (current is FrameworkElement fe && fe.DataContext is GalleryImageDisplayModel)
            {
                return fe;
            }
            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// The walk goes to the visual root, so a CheckBox anywhere above the source, even outside the
    /// item, counts.
    /// </summary>
    private bool IsFromCheckBox(DependencyObject source)
    {
        DependencyObject? current = source;
        while (current is not null)
        {
            if (current is CheckBox)
            {
                return true;
            }
            current = VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>
    /// スクロールビューをオフセット分移動する。
    /// </summary>
    public void ScrollByOffset(double offset)
    {
        if (scrollView is null)
        {
            return;
        }

        // Horizontal delta is 0; a positive offset scrolls the content down.
        scrollView.ScrollBy(0, offset);
    }

    /// <summary>現在のスクロールビューの表示高さを取得する。</summary>
    public double GetViewportHeight()
    {
        if (scrollView is null)
        {
            // Before the template is applied, the control's own rendered height stands in for the
            // viewport.
            return ActualHeight;
        }

        return scrollView.ViewportHeight;
    }

    /// <summary>現在のスクロールオフセットを取得する。</summary>
    public double GetScrollOffset()
    {
        return scrollView?.VerticalOffset ?? 0;
    }

    /// <summary>現在表示されているコンテンツの幅を取得する。</summary>
    public double GetViewportWidth()
    {
        if (scrollView is null)
        {
            return ActualWidth;
        }

        return scrollView.ViewportWidth;
    }

    /// <summary>
    /// 表示範囲の最初に位置する ItemsSource インデックスを返す。
    /// 行コンテナの情報を直接参照できないため、スクロール位置とタイルサイズから算出する。
    /// </summary>
    public int GetFirstVisibleImageIndex(IReadOnlyList<GalleryImageDisplayModel> allImages)
    {
        if (allImages.Count == 0)
        {
            return 0;
        }

        var scrollOffset = scrollView?.VerticalOffset ?? 0;
        var viewportWidth = GetViewportWidth();
        var tileSize = TileSize;

        if (tileSize <= 0 || viewportWidth <= 0)
        {
            return 0;
        }

        // Assumes a uniform grid starting at offset 0 with rows exactly tileSize plus 26 tall.
        // Example: width 700 and tile 140 give 5 per row; row height is 166; offset 500 gives row
        // 3, so index 15. Math.Max(1, …) keeps a viewport narrower than one tile at one per row.
        var tilesPerRow = Math.Max(1, (int)(viewportWidth / tileSize));
        const double rowSpacing = 26.0;
        var rowHeight = tileSize + rowSpacing;
        var firstVisibleIndex = (int)(scrollOffset / rowHeight) * tilesPerRow;

        // Clamps to a valid index, so an offset past the last row returns Count - 1.
        return Math.Max(0, Math.Min(firstVisibleIndex, allImages.Count - 1));
    }
}

/// <summary>
/// ギャラリー上のアイテム右クリック要求イベント引数。
/// </summary>
public sealed class GalleryItemContextRequestedEventArgs : EventArgs
{
    public GalleryItemContextRequestedEventArgs(int imageId, FrameworkElement targetElement)
    {
        // A null target throws here, so handlers can rely on TargetElement being set.
        ArgumentNullException.ThrowIfNull(targetElement);

        ImageId = imageId;
        TargetElement = targetElement;
    }

    public int ImageId { get; }

    public FrameworkElement TargetElement { get; }
}

/// <summary>
/// ギャラリー上のアイテムポインター状態変化イベント引数。
/// </summary>
public sealed class GalleryItemPointerStateChangedEventArgs : EventArgs
{
    public GalleryItemPointerStateChangedEventArgs(int imageId, bool isPointerOver)
    {
        ImageId = imageId;
        IsPointerOver = isPointerOver;
    }

    public int ImageId { get; }

    public bool IsPointerOver { get; }
}

/// <summary>
/// Carries the image ID together with the Ctrl and Shift state captured when the checkbox was
/// tapped or activated from the keyboard.
/// </summary>
public sealed class GallerySelectionInteractionEventArgs : EventArgs
{
    public GallerySelectionInteractionEventArgs(int imageId, bool isCtrlPressed, bool isShiftPressed)
    {
        ImageId = imageId;
        IsCtrlPressed = isCtrlPressed;
        IsShiftPressed = isShiftPressed;
    }

    public int ImageId { get; }

    public bool IsCtrlPressed { get; }

    public bool IsShiftPressed { get; }
}
