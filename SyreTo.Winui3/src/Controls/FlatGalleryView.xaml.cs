/*
 * Shows image tiles from a data source that the parent hands in, with an AnnotatedScrollBar
 * timeline rail wired to the items view's scroll presenter. When the source raises
 * CollectionChanged, the view rebuilds its list of image ids, raises VisibleImageIdsChanged and
 * passes that order to the selection controller. Tile input (tap, double-tap, Space, Enter,
 * checkbox click) never edits selection here; it raises TileSelectionRequested or ImageInvoked,
 * and the parent pushes selection back through SetSelectedImageIds, which reaches loaded tiles
 * through a dictionary keyed by image id. Single taps wait 220 ms so that a double tap can cancel
 * them. A fixed row height and a column count taken from the layout minimums drive the preload
 * ranges, the rail labels and the drag labels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Models.Gallery;
using SyreTo.Winui3.Gallery;
using SyreTo.Winui3.ViewModels;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Image = Microsoft.UI.Xaml.Controls.Image;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
#pragma warning disable CS4014

namespace SyreTo.Winui3.Controls
{
    /// <summary>
    /// Parent-owned flat gallery view for GalleryV2.
    /// </summary>
    public sealed partial class FlatGalleryView : UserControl
    {
        /// <summary>
        /// Defaults to 160; each change writes the same value to both MinItemWidth and
        /// MinItemHeight of GalleryLayout and rebuilds the rail labels, whose offsets depend on row
        /// height.
        /// </summary>
        public static readonly DependencyProperty TileSizeProperty =
            DependencyProperty.Register(
                nameof(TileSize),
                typeof(double),
                typeof(FlatGalleryView),
                new PropertyMetadata(160.0, OnTileSizeChanged));

        /// <summary>
        /// Null until SetDataSource is called; every use either null-checks it or goes through a
        /// null-conditional call.
        /// </summary>
        private FlatGalleryDataSource? dataSource;
        /// <summary>
        /// Null until SetTimelineGroups; while null, no rail labels are built and drag label
        /// requests are left unanswered.
        /// </summary>
        private GalleryTimelineMapper? timelineMapper;
        /// <summary>
        /// The view's own copy of the selection; it is replaced only by SetSelectedImageIds or
        /// emptied by ClearSelection, and newly loaded checkboxes read their state from it.
        /// </summary>
        private readonly HashSet<int> selectedImageIds;
        /// <summary>
        /// Holds only checkboxes of currently loaded tiles, added on the checkbox's Loaded and
        /// removed on its Unloaded; ids missing from it are skipped, and those tiles pick up their
        /// state when they load.
        /// </summary>
        private readonly Dictionary<int, CheckBox> realizedSelectionCheckboxes;
        /// <summary>
        /// One composition sprite per Image element, created on the first sized layout and removed
        /// when that element unloads.
        /// </summary>
        private readonly Dictionary<Image, SpriteVisual> tileShadowVisuals;
        /// <summary>
        /// Non-repeating 220 ms timer that turns a pending tap into a selection request unless a
        /// double tap or Enter cancels it first.
        /// </summary>
        private readonly DispatcherQueueTimer singleTapTimer;
        /// <summary>
        /// Zero means no tap is pending; an image id of 0 is treated as no image throughout this
        /// view.
        /// </summary>
        private int pendingTapImageId;
        /// <summary>
        /// Modifier keys are captured at tap time, so keys released during the 220 ms delay still
        /// count.
        /// </summary>
        private bool pendingTapCtrlPressed;
        private bool pendingTapShiftPressed;
        private readonly GallerySelectionController pointerStateController;
        /// <summary>
        /// Shadow is black at alpha 120 of 255, blurred by 9 and offset 2 right and 3 down.
        /// </summary>
        private const byte TileShadowAlpha = 120;
        private const float TileShadowBlurRadius = 9f;
        private const float TileShadowOffsetX = 2f;
        private const float TileShadowOffsetY = 3f;
        /// <summary>
        /// Set only by rail Scrolling events; while true, pointer enter and exit leave the visual
        /// state alone so the rail stays in RailDrag.
        /// </summary>
        private bool isRailDragging;
        /// <summary>
        /// Time and text of the last drag label handed out, used to drop identical updates that
        /// arrive within 16 ms.
        /// </summary>
        private long lastDetailLabelTick;
        private string lastDetailLabel = string.Empty;

        /// <summary>
        /// Raised with the image id by a double tap or by Enter on a focused tile.
        /// </summary>
        public event EventHandler<int>? ImageInvoked;
        /// <summary>
        /// Carries a snapshot of selectedImageIds after SetSelectedImageIds changes it or after
        /// ClearSelection.
        /// </summary>
        public event EventHandler<FlatGalleryViewSelectionChangedEventArgs>? SelectionChanged;
        /// <summary>
        /// Raised by a timed single tap, Space or a checkbox click; the view does not touch
        /// selectedImageIds when raising it.
        /// </summary>
        public event EventHandler<GallerySelectionInteractionEventArgs>? TileSelectionRequested;
        /// <summary>
        /// Carries every nonzero image id in the data source, in index order, not only the tiles on
        /// screen.
        /// </summary>
        public event EventHandler<IReadOnlyList<int>>? VisibleImageIdsChanged;

        public double TileSize
        {
            get { return (double)GetValue(TileSizeProperty); }
            set { SetValue(TileSizeProperty, value); }
        }

        public FlatGalleryView()
        {
            selectedImageIds = [];
            realizedSelectionCheckboxes = [];
            tileShadowVisuals = [];
            pendingTapImageId = 0;
            IGalleryRightClickSelectionPolicy rightClickPolicy = new ExplorerGalleryRightClickSelectionPolicy();
            pointerStateController = new GallerySelectionController(rightClickPolicy);
            // The timer comes from the DispatcherQueue of the constructing thread, so the control
            // has to be created on a thread that has one, which is the UI thread.
            singleTapTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
            singleTapTimer.Interval = TimeSpan.FromMilliseconds(220);
            singleTapTimer.IsRepeating = false;
            singleTapTimer.Tick += SingleTapTimer_Tick;
            InitializeComponent();
            Loaded += OnLoaded;
            SizeChanged += OnSizeChanged;
        }

        /// <summary>
        /// Attaches the view to a view-owned data source. The parent creates the source and
        /// passes it here — the view does not own, discover, or reset the data source.
        /// </summary>
        public void SetDataSource(FlatGalleryDataSource source)
        {
            // Unhooks the previous source so that its later reloads no longer refresh this view.
            if (dataSource is not null)
            {
                dataSource.CollectionChanged -= DataSource_CollectionChanged;
            }

            dataSource = source;
            // The items view binds straight to the source; the two calls after subscribing publish
            // the ids already in it without waiting for a CollectionChanged.
            GalleryItemsView.ItemsSource = source;

            dataSource.CollectionChanged += DataSource_CollectionChanged;
            UpdatePointerControllerVisibleOrder();
            RaiseVisibleImageIdsChanged();
        }

        /// <summary>Builds the timeline mapping from the date groups emitted by the backend.</summary>
        public void SetTimelineGroups(IReadOnlyList<GallerySnapshotGroup> groups, int imageCount)
        {
            // A new mapper is built on every call, and the labels are rebuilt with the current
            // column count and row height.
            timelineMapper = new GalleryTimelineMapper(groups, imageCount);
            LiveGalleryLogger.Instance?.LogInformation(
                $"[GalleryV2] SetTimelineGroups: {groups.Count} groups, totalImages={imageCount}");

            RebuildRailLabels();
        }

        /// <summary>
        /// Called by the owning page when it should stop requesting ids immediately.
        /// </summary>
        public void CancelLoad()
        {
            // Does nothing when no source has been attached yet.
            dataSource?.CancelLoad();
        }

        /// <summary>
        /// Synchronizes visible tile selection UI from view model state.
        /// </summary>
        public void SetSelectedImageIds(IReadOnlyList<int> imageIds)
        {
            // A null list throws, and duplicate ids collapse once both sides are turned into sets.
            ArgumentNullException.ThrowIfNull(imageIds);
            // The previous set has to be copied before the field is cleared below, or the diff
            // would compare the new selection with itself.
            HashSet<int> previous = [.. selectedImageIds];
            HashSet<int> current = [.. imageIds];

            // Collect only the changed IDs for targeted realized-tile updates
            List<int> changedIds = [];
            // Symmetric difference: with previous {1,2,3} and current {2,3,4}, changedIds becomes
            // [1,4], so only tiles 1 and 4 are touched.
            foreach (int id in previous)
            {
                if (!current.Contains(id))
                {
                    changedIds.Add(id);
                }
            }

            foreach (int id in current)
            {
                if (!previous.Contains(id))
                {
                    changedIds.Add(id);
                }
            }

            // Skip if selection did not actually change
            if (changedIds.Count == 0)
            {
                // When the set is unchanged, no SelectionChanged is raised, so pushing the same
                // selection back causes no event.
                return;
            }

            // The field is readonly, so it is refilled in place rather than replaced.
            selectedImageIds.Clear();
            foreach (int imageId in current)
            {
                selectedImageIds.Add(imageId);
            }

            // Update only realized tiles that changed
            foreach (int changedId in changedIds)
            {
                bool isSelected = selectedImageIds.Contains(changedId);
                // Tiles that are not loaded are skipped here; they read selectedImageIds when
                // their checkbox loads.
                UpdateRealizedTileSelectionState(changedId, isSelected);
            }

            RaiseSelectionChanged();
        }

        public void ClearSelection()
        {
            // Unlike SetSelectedImageIds, this always raises SelectionChanged, even when nothing
            // was selected, and it refreshes every loaded checkbox instead of a diff.
            selectedImageIds.Clear();
            RefreshRealizedCheckboxStates();
            RaiseSelectionChanged();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // With no ScrollView, the rail stays unconnected and ViewChanged is never hooked, so
            // scroll-driven preloading never runs.
            var scrollView = GalleryItemsView.ScrollView;
            if (scrollView is null)
            {
                LiveGalleryLogger.Instance?.LogWarning("[GalleryV2] FlatGalleryView.OnLoaded: ScrollView is null.");
                return;
            }

            // Connect the AnnotatedScrollBar's IScrollController to the ScrollPresenter.
            // This enables automatic scroll synchronization.
            scrollView.ScrollPresenter.VerticalScrollController = TimelineBar.ScrollController;
            // Hides the built-in bar so the timeline rail is the only vertical scroll bar shown.
            scrollView.VerticalScrollBarVisibility = ScrollingScrollBarVisibility.Hidden;

            // Subscribe to ViewChanged for lightweight load-after-move.
            // Do NOT use this for thumbnail loading.
            scrollView.ViewChanged += ScrollView_ViewChanged;

            LiveGalleryLogger.Instance?.LogInformation("[GalleryV2] FlatGalleryView: ScrollPresenter connected to AnnotatedScrollBar.");
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Rebuild labels when the view size changes (viewport dimensions affect label layout)
            RebuildRailLabels();
        }

        /// <summary>
        /// Example with rowHeight 170, viewport 680, offset 1700 and 5 columns: visible rows 10 to
        /// 15, viewportRows 4, preload rows 6 to 19, index range 30 to min(95, count-1).
        /// </summary>
        private void ScrollView_ViewChanged(ScrollView sender, object? args)
        {
            // Cheap, UI-thread work only: schedule a bounded load-after-move.
            // No thumbnail decode here.
            double scrollOffset = sender.VerticalOffset;
            double rowHeight = ComputeRowHeight();
            double viewportHeight = sender.ViewportHeight;
            // Before layout, viewport height can be 0, and row height comes from layout values;
            // either one being nonpositive would break the divisions below.
            if (rowHeight <= 0 || viewportHeight <= 0)
            {
                return;
            }

            // Calculate visible row range
            int columns = ComputeColumns();
            if (columns <= 0)
            {
                return;
            }

            int firstVisibleRow = (int)Math.Floor(scrollOffset / rowHeight);
            // The +1 takes in the row that is only partly showing at the bottom edge.
            int lastVisibleRow = (int)Math.Floor((scrollOffset + viewportHeight) / rowHeight) + 1;

            // Preload one viewport above and below
            int viewportRows = (int)Math.Ceiling(viewportHeight / rowHeight);
            // The start row is clamped at 0 so that preloading near the top stays non-negative.
            int preloadStartRow = Math.Max(0, firstVisibleRow - viewportRows);
            int preloadEndRow = lastVisibleRow + viewportRows;

            // Convert row range to index range
            int preloadStartIndex = preloadStartRow * columns;
            int totalItems = dataSource?.Count ?? 0;
            // The end index is clamped to the last item; the start index is left as computed from
            // rows.
            int preloadEndIndex = Math.Min(preloadEndRow * columns, totalItems - 1);

            // Thumbnail decode is intentionally NOT performed here.
            dataSource?.ScheduleLoad(preloadStartIndex, preloadEndIndex);
        }

        private void TileImage_Loaded(object sender, RoutedEventArgs e)
        {
            // This handler receives Image elements; any other sender is ignored.
            if (sender is not Image imageElement)
            {
                return;
            }

            // Apply shadow after image is loaded - use cached reference, no VisualTreeHelper
            ApplyTileShadow(imageElement);
        }

        private void TileImage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A resize changes the drawn image rect, so the shadow is resized and recentered.
            if (sender is not Image imageElement)
            {
                return;
            }

            // Update shadow when image size changes - use cached reference, no VisualTreeHelper
            ApplyTileShadow(imageElement);
        }

        private void ApplyTileShadow(Image imageElement)
        {
            // Zero size means layout has not run; the SizeChanged handler calls this again once
            // the element has a size.
            if (imageElement.ActualWidth <= 0 || imageElement.ActualHeight <= 0)
            {
                return;
            }

            // Needs the image's direct parent to be a Grid that has a Border named TileShadowHost
            // in its name scope; otherwise no shadow is drawn.
            if (imageElement.Parent is not Grid container)
            {
                return;
            }

            Border? shadowHost = container.FindName("TileShadowHost") as Border;
            if (shadowHost is null)
            {
                return;
            }

            Compositor compositor = ElementCompositionPreview.GetElementVisual(shadowHost).Compositor;
            // Sized to the picture as drawn with uniform stretch, not to the element bounds, so
            // the letterbox strips get no shadow.
            Size imageRenderSize = GetUniformImageRenderSize(imageElement);
            float shadowWidth = (float)imageRenderSize.Width;
            float shadowHeight = (float)imageRenderSize.Height;
            if (shadowWidth <= 0 || shadowHeight <= 0)
            {
                return;
            }

            // Create shadow visual if it doesn't exist for this image
            if (!tileShadowVisuals.TryGetValue(imageElement, out SpriteVisual? shadowVisual))
            {
                // Create drop shadow
                DropShadow shadow = compositor.CreateDropShadow();
                // The drop shadow and sprite are built once per Image element and reused by later
                // size changes.
                shadow.Color = Windows.UI.Color.FromArgb(TileShadowAlpha, 0, 0, 0);
                shadow.BlurRadius = TileShadowBlurRadius;
                shadow.Offset = new System.Numerics.Vector3(TileShadowOffsetX, TileShadowOffsetY, 0);

                // Create sprite visual for the shadow
                shadowVisual = compositor.CreateSpriteVisual();
                shadowVisual.Shadow = shadow;

                // Cache the shadow visual
                tileShadowVisuals[imageElement] = shadowVisual;
                // Sets the sprite as the host's child visual; this replaces any child visual the
                // host already had.
                ElementCompositionPreview.SetElementChildVisual(shadowHost, shadowVisual);

                // Add Unloaded handler to clean up the shadow used by this image.
                imageElement.Unloaded += TileImage_Unloaded;
            }

            // Update shadow size to match the actual rendered image rect
            shadowVisual.Size = new System.Numerics.Vector2(shadowWidth, shadowHeight);

            // Center the shadow against the host panel (shadowHost), not the surrounding container.
            float containerWidth = (float)shadowHost.ActualWidth;
            // If the host has no size yet, the new size is applied but the offset stays as it was
            // until the next SizeChanged.
            float containerHeight = (float)shadowHost.ActualHeight;
            if (containerWidth <= 0 || containerHeight <= 0)
            {
                return;
            }

            // Centers in the host: a 160x160 host with a 160x120 drawn image gives an offset of
            // (0, 20).
            float offsetX = (containerWidth - shadowWidth) / 2f;
            float offsetY = (containerHeight - shadowHeight) / 2f;
            shadowVisual.Offset = new System.Numerics.Vector3(offsetX, offsetY, 0);
        }

        /// <summary>
        /// Unsubscribes first, then removes the cache entry; the child visual is cleared only when
        /// an entry existed and the host can still be found.
        /// </summary>
        private void TileImage_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Image imageElement)
            {
                return;
            }

            imageElement.Unloaded -= TileImage_Unloaded;
            if (!tileShadowVisuals.Remove(imageElement))
            {
                return;
            }

            if (imageElement.Parent is not Grid container)
            {
                return;
            }

            if (container.FindName("TileShadowHost") is not Border shadowHost)
            {
                return;
            }

            // Setting a null child visual detaches the sprite from the host.
            ElementCompositionPreview.SetElementChildVisual(shadowHost, null);
        }

        /// <summary>
        /// Falls back to the element bounds when the source is not a BitmapSource or its pixel size
        /// is still 0. A 4000x3000 bitmap in a 160x160 box gives 160x120, and a 3000x4000 one gives
        /// 120x160.
        /// </summary>
        private static Size GetUniformImageRenderSize(Image imageElement)
        {
            if (imageElement.Source is not BitmapSource bitmap)
            {
                return new Size(imageElement.ActualWidth, imageElement.ActualHeight);
            }

            double sourceWidth = bitmap.PixelWidth;
            double sourceHeight = bitmap.PixelHeight;
            if (sourceWidth <= 0 || sourceHeight <= 0 || imageElement.ActualWidth <= 0 || imageElement.ActualHeight <= 0)
            {
                return new Size(imageElement.ActualWidth, imageElement.ActualHeight);
            }

            double sourceAspect = sourceWidth / sourceHeight;
            double boundsAspect = imageElement.ActualWidth / imageElement.ActualHeight;
            double width;
            double height;
            // A wider source fills the width and is letterboxed top and bottom; otherwise it fills
            // the height and is pillarboxed.
            if (sourceAspect > boundsAspect)
            {
                width = imageElement.ActualWidth;
                height = width / sourceAspect;
            }
            else
            {
                height = imageElement.ActualHeight;
                width = height * sourceAspect;
            }

            return new Size(width, height);
        }

        private void TileSelectionCheckBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox checkBox)
            {
                return;
            }

            // The tile is identified by the ImageSummaryDto in the Tag of the checkbox's parent
            // Grid; id 0 is never registered.
            if (checkBox.Parent is Grid tileRoot && tileRoot.Tag is ImageSummaryDto image && image.Id != 0)
            {
                RegisterCheckBox(image.Id, checkBox);
            }
        }

        private void RegisterCheckBox(int imageId, CheckBox checkBox)
        {
            // The indexer overwrites, so a reused checkbox for the same id replaces the old entry,
            // and the current selection state is applied straight away.
            realizedSelectionCheckboxes[imageId] = checkBox;
            bool isSelected = selectedImageIds.Contains(imageId);
            UpdateRealizedTileSelectionState(imageId, isSelected);
        }

        // CollectionChanged on the data source means a (re)load happened.
        private void DataSource_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Each reload recomputes the id list twice, once for the event and once for the
            // controller's order.
            RaiseVisibleImageIdsChanged();
            UpdatePointerControllerVisibleOrder();
        }

        private void TileRoot_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not Grid tileRoot || tileRoot.Tag is not ImageSummaryDto image || image.Id == 0)
            {
                return;
            }

            // The controller gets the hover state; the rings and checkbox on the tile are set here
            // directly.
            pointerStateController.SetItemPointerOver(image.Id, true);
            SetTileHoverState(tileRoot, Visibility.Visible);
        }

        private void TileRoot_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not Grid tileRoot || tileRoot.Tag is not ImageSummaryDto image || image.Id == 0)
            {
                return;
            }

            pointerStateController.SetItemPointerOver(image.Id, false);
            // Hiding the hover ring leaves the checkbox visible, so the lines below set the
            // checkbox and selection ring back to the tile's selection state.
            SetTileHoverState(tileRoot, Visibility.Collapsed);
            bool isSelected = selectedImageIds.Contains(image.Id);

            // Keep selected tiles visibly selected after hover ends.
            if (tileRoot.FindName("TileSelectionCheckBox") is CheckBox selectionCheckBox)
            {
                selectionCheckBox.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
            }

            if (tileRoot.FindName("TileSelectionRing") is Border selectionRing)
            {
                selectionRing.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Showing the hover state also reveals the checkbox; hiding it only collapses the hover
        /// ring and leaves the checkbox to the caller.
        /// </summary>
        private static void SetTileHoverState(Grid tileRoot, Visibility visibility)
        {
            if (tileRoot.FindName("TileHoverRing") is Border hoverRing)
            {
                hoverRing.Visibility = visibility;
            }

            // Keep checkbox visible when showing hover state (for easier multi-select)
            if (visibility == Visibility.Visible)
            {
                if (tileRoot.FindName("TileSelectionCheckBox") is CheckBox selectionCheckBox)
                {
                    selectionCheckBox.Visibility = Visibility.Visible;
                }
            }
        }

        private void TileSelectionCheckBox_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox checkBox)
            {
                return;
            }

            if (checkBox.Parent is Grid tileRoot && tileRoot.Tag is ImageSummaryDto image && image.Id != 0)
            {
                // Removing by id stops later selection updates from writing to a checkbox that is
                // no longer loaded.
                realizedSelectionCheckboxes.Remove(image.Id);
            }
        }

        private void TileSelectionCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox checkBox)
            {
                return;
            }

            // Only raises a request; the checkbox's own toggle is not written to selectedImageIds
            // here.
            if (checkBox.Parent is not Grid tileRoot || tileRoot.Tag is not ImageSummaryDto image || image.Id == 0)
            {
                return;
            }

            LiveGalleryLogger.Instance?.LogInformation(
                $"[GalleryV2] Checkbox click detected: id={image.Id} checked={checkBox.IsChecked}");

            // Modifier state is read from the keyboard at click time, not taken from the pointer
            // event.
            bool isCtrlPressed = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
                .HasFlag(CoreVirtualKeyStates.Down);
            bool isShiftPressed = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                .HasFlag(CoreVirtualKeyStates.Down);

            RaiseTileSelectionRequested(image.Id, isCtrlPressed, isShiftPressed);
        }

        private void TileRoot_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Ignore taps on the checkbox itself
            if (e.OriginalSource is CheckBox || (e.OriginalSource as ContentPresenter)?.Parent is CheckBox)
            {
                return;
            }

            if (sender is not Grid tileRoot || tileRoot.Tag is not ImageSummaryDto image || image.Id == 0)
            {
                return;
            }

            // Store pending tap data and modifier state
            pendingTapImageId = image.Id;
            // Ctrl and Shift are stored now because the request goes out only when the timer
            // ticks.
            pendingTapCtrlPressed = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
                .HasFlag(CoreVirtualKeyStates.Down);
            pendingTapShiftPressed = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                .HasFlag(CoreVirtualKeyStates.Down);

            // Start the single-tap delay timer - do NOT raise selection immediately
            singleTapTimer.Stop();
            // Stop then Start restarts the full 220 ms, so a second tap inside the window replaces
            // the pending tile and its modifiers.
            singleTapTimer.Start();

            e.Handled = true;
        }

        private void TileRoot_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            // A double tap also raises Tapped first, which starts the timer; stopping it and
            // zeroing the pending id keeps that first tap from selecting.
            if (sender is not Grid tileRoot || tileRoot.Tag is not ImageSummaryDto image || image.Id == 0)
            {
                return;
            }

            // Cancel the pending single-tap timer - double-tap should ONLY open details, not select
            singleTapTimer.Stop();
            pendingTapImageId = 0;

            LiveGalleryLogger.Instance?.LogInformation($"[GalleryV2] Open details requested: id={image.Id}");
            ImageInvoked?.Invoke(this, image.Id);
            e.Handled = true;
        }

        private void TileRoot_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (sender is not Grid tileRoot || tileRoot.Tag is not ImageSummaryDto image || image.Id == 0)
            {
                return;
            }

            // Space asks for selection at once, without the tap delay.
            if (e.Key == VirtualKey.Space)
            {
                bool isCtrlPressed = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
                    .HasFlag(CoreVirtualKeyStates.Down);
                bool isShiftPressed = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                    .HasFlag(CoreVirtualKeyStates.Down);

                RaiseTileSelectionRequested(image.Id, isCtrlPressed, isShiftPressed);
                e.Handled = true;
                return;
            }

            if (e.Key == VirtualKey.Enter)
            {
                // Cancel any pending single-tap timer - Enter should ONLY open details
                singleTapTimer.Stop();
                pendingTapImageId = 0;

                LiveGalleryLogger.Instance?.LogInformation($"[GalleryV2] Open details requested from keyboard: id={image.Id}");
                ImageInvoked?.Invoke(this, image.Id);
                e.Handled = true;
            }
        }

        private void SingleTapTimer_Tick(DispatcherQueueTimer sender, object args)
        {
            // Also covers a tick that arrives after a double tap or Enter has cancelled the tap.
            if (pendingTapImageId == 0)
            {
                return;
            }

            int imageId = pendingTapImageId;
            bool isCtrlPressed = pendingTapCtrlPressed;
            bool isShiftPressed = pendingTapShiftPressed;
            // The pending id is cleared before raising, so a later tick without a new tap does
            // nothing.
            pendingTapImageId = 0;

            // Emit semantic selection command to the page
            RaiseTileSelectionRequested(imageId, isCtrlPressed, isShiftPressed);
        }

        private void RaiseTileSelectionRequested(int imageId, bool isCtrlPressed, bool isShiftPressed)
        {
            LiveGalleryLogger.Instance?.LogInformation(
                $"[GalleryV2] Selection requested: id={imageId} ctrl={isCtrlPressed} shift={isShiftPressed}");

            GallerySelectionInteractionEventArgs args = new(imageId, isCtrlPressed, isShiftPressed);
            TileSelectionRequested?.Invoke(this, args);
        }

        private void RaiseSelectionChanged()
        {
            // The set is copied into a new list, so handlers get a snapshot that later selection
            // changes do not alter.
            FlatGalleryViewSelectionChangedEventArgs args = new(new ReadOnlyCollection<int>([.. selectedImageIds]));
            SelectionChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Returns the same list the VisibleImageIdsChanged event carries.
        /// </summary>
        public IReadOnlyList<int> GetCurrentVisibleIds()
        {
            return GetVisibleImageIds();
        }

        private void RaiseVisibleImageIdsChanged()
        {
            IReadOnlyList<int> visibleIds = GetVisibleImageIds();
            VisibleImageIdsChanged?.Invoke(this, visibleIds);
        }

        private IReadOnlyList<int> GetVisibleImageIds()
        {
            // Walks the whole source in index order and skips entries that are not ImageSummaryDto
            // or have id 0, so the cost grows with the source size.
            List<int> visibleIds = [];
            if (dataSource is null)
            {
                return visibleIds;
            }

            int count = dataSource.Count;
            for (int index = 0; index < count; index++)
            {
                if (dataSource[index] is ImageSummaryDto image && image.Id != 0)
                {
                    visibleIds.Add(image.Id);
                }
            }

            return visibleIds;
        }

        private void UpdatePointerControllerVisibleOrder()
        {
            IReadOnlyList<int> visibleIds = GetVisibleImageIds();
            List<GalleryImageDisplayModel> visibleItems = [];
            foreach (int imageId in visibleIds)
            {
                // Each model carries only the id and its selected flag, with an empty string for
                // the second constructor argument.
                GalleryImageDisplayModel display = new(imageId, string.Empty)
                {
                    IsSelected = selectedImageIds.Contains(imageId)
                };

                visibleItems.Add(display);
            }

            pointerStateController.UpdateVisibleItems(visibleItems, true);
        }

        /// <summary>
        /// Visits only loaded checkboxes; tiles that are not loaded read the state when they load.
        /// </summary>
        private void RefreshRealizedCheckboxStates()
        {
            foreach (KeyValuePair<int, CheckBox> pair in realizedSelectionCheckboxes)
            {
                bool isSelected = selectedImageIds.Contains(pair.Key);
                UpdateRealizedTileSelectionState(pair.Key, isSelected);
            }
        }

        private void UpdateRealizedTileSelectionState(int imageId, bool isSelected)
        {
            // Per-tile O(1) lookup — no visual tree walk
            if (!realizedSelectionCheckboxes.TryGetValue(imageId, out CheckBox? checkBox))
            {
                return;
            }

            checkBox.IsChecked = isSelected;
            // A selected tile keeps its checkbox visible; an unselected one shows it only while
            // hovered.
            checkBox.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;

            // Also update the selection ring border
            if (checkBox.Parent is Grid tileRoot)
            {
                if (tileRoot.FindName("TileSelectionRing") is Border selectionRing)
                {
                    selectionRing.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        // ── Rail drag lifecycle ─────────────────────────────────────────────

        private void TimelineBar_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            if (!isRailDragging)
            {
                // Hover and idle states apply only when no drag is running, so leaving the rail
                // mid-drag does not collapse it.
                VisualStateManager.GoToState(this, "RailHover", true);
            }
        }

        private void TimelineBar_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (!isRailDragging)
            {
                VisualStateManager.GoToState(this, "RailIdle", true);
            }
        }

        private void TimelineBar_Scrolling(AnnotatedScrollBar sender, AnnotatedScrollBarScrollingEventArgs args)
        {
            // Any event kind other than Drag ends the drag state, and the rail goes to RailHover
            // whatever the pointer position.
            bool isActive = args.ScrollingEventKind == AnnotatedScrollBarScrollingEventKind.Drag;
            if (isActive && !isRailDragging)
            {
                isRailDragging = true;
                VisualStateManager.GoToState(this, "RailDrag", true);
            }
            else if (!isActive && isRailDragging)
            {
                isRailDragging = false;
                VisualStateManager.GoToState(this, "RailHover", true);
            }
        }

        // ── Detail label with jitter reduction ──────────────────────────────

        private void TimelineBar_DetailLabelRequested(AnnotatedScrollBar sender, AnnotatedScrollBarDetailLabelRequestedEventArgs args)
        {
            // Without timeline groups there is nothing to label, so Content is left unset.
            if (timelineMapper is null)
            {
                return;
            }

            int columns = ComputeColumns();
            double rowHeight = ComputeRowHeight();

            // Uses the same columns and row height as the rail anchors, so drag labels match the
            // year labels.
            string directLabel = timelineMapper.DetailLabelForOffset(args.ScrollOffset, columns, rowHeight);

            // Jitter reduction: suppress identical consecutive labels within 16ms
            long now = Environment.TickCount64;
            // Same label at ticks 1000 and 1010 means the second request is skipped and Content
            // stays unset; at 1020 it is set again.
            if (directLabel == lastDetailLabel && (now - lastDetailLabelTick) < 16)
            {
                // Suppress identical direct label update for jitter reduction.
                return;
            }

            lastDetailLabel = directLabel;
            lastDetailLabelTick = now;
            args.Content = directLabel;
        }

        // ── Label rebuild ────────────────────────────────────────────────────

        private void RebuildRailLabels()
        {
            // Cleared first, so old labels disappear even when the mapper is missing or the layout
            // has no size.
            TimelineBar.Labels.Clear();

            if (timelineMapper is null)
            {
                return;
            }

            int columns = ComputeColumns();
            double rowHeight = ComputeRowHeight();

            // Before layout or with a broken layout, no anchors are built rather than dividing by
            // nonpositive values.
            if (columns <= 0 || rowHeight <= 0)
            {
                return;
            }

            // Each anchor becomes a rail label placed at its scroll offset.
            IReadOnlyList<TimelineAnchor> anchors = timelineMapper.BuildYearAnchors(columns, rowHeight);
            foreach (TimelineAnchor anchor in anchors)
            {
                TimelineBar.Labels.Add(new AnnotatedScrollBarLabel(anchor.Label, anchor.ScrollOffset));
            }
        }

        private double ComputeRowHeight()
        {
            // Rows are taken to be exactly the minimum item height plus row spacing, e.g. 160 + 10
            // = 170; all scroll-offset math here relies on that.
            return GalleryLayout.MinItemHeight + GalleryLayout.MinRowSpacing;
        }

        private int ComputeColumns()
        {
            // Adding one spacing to the available width accounts for n items needing only n-1 gaps
            // between them.
            double itemWidth = GalleryLayout.MinItemWidth + GalleryLayout.MinColumnSpacing;
            if (itemWidth <= 0)
            {
                return 1;
            }

            double availableWidth = GalleryItemsView.ActualWidth + GalleryLayout.MinColumnSpacing;
            // Width 830 with MinItemWidth 160 and spacing 10 gives floor(840/170) = 4; before
            // layout, the width of 0 gives 0 columns, which is raised to 1.
            int columns = (int)Math.Floor(availableWidth / itemWidth);
            return Math.Max(1, columns);
        }

        private static void OnTileSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FlatGalleryView view = (FlatGalleryView)d;
            double newSize = (double)e.NewValue;
            // Width and height minimums are set together, so tiles stay square and row height
            // follows the new size.
            view.GalleryLayout.MinItemWidth = newSize;
            view.GalleryLayout.MinItemHeight = newSize;
            view.RebuildRailLabels();
        }
    }
}
