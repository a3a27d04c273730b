/*
 * Decides which contiguous slice of a uniform tile grid to load around the viewport and keeps the
 * state that coordinates those loads. ComputeWindowRequest turns viewport size, scroll offset and
 * tile size into a window start and length plus the visible index range, and records the column
 * count that UpdateSpacerHeights later reads. SetLoadedWindow stores what actually arrived, which
 * IsVisibleRangeCovered, IsVisibleRangeLoaded and the spacer math check against. A single
 * pending-request slot, a request version counter and an in-flight/queued flag pair de-duplicate
 * loads, discard stale results and coalesce scroll bursts. The spacer heights represent unloaded
 * grid rows above and below the window.
 */
namespace SyreTo.Winui3.Services.Gallery;

internal sealed class GalleryNavigationTransformEngine
{
    private readonly int _initialWindowSize;
    private readonly int _debounceMilliseconds;
    private readonly double _gridSpacing;

    private int _totalRows;
    private int _loadedWindowStartIndex;
    private int _loadedWindowCount;

    private bool _hasPendingWindowRequest;
    private int _pendingWindowStart;
    private int _pendingWindowLength;

    private bool _hasInFlightScrollRequest;
    private bool _hasQueuedScrollRequest;
    private bool _queuedSkipDebounce;
    private int _windowRequestVersion;

    /// <summary>
    /// Buffer size and window length are fixed the first time a tile size is seen, so viewport
    /// resizes at the same tile size keep the same window shape until InvalidateWindowShape is
    /// called.
    /// </summary>
    private bool _hasLockedWindowShape;
    private double _lockedWindowShapeTileSize;
    private int _lockedBufferItems;
    private int _lockedWindowLength;

    public int LastRequestedWindowStart { get; private set; } = -1;
    public int LastRequestedWindowLength { get; private set; }
    public int LastTopVisibleIndex { get; private set; }
    public int LastBottomVisibleIndex { get; private set; }
    public int LastViewportColumns { get; private set; } = 1;
    public int LastBufferItems { get; private set; }
    public double TopSpacerHeight { get; private set; }
    public double BottomSpacerHeight { get; private set; }

    public GalleryNavigationTransformEngine(int initialWindowSize, int debounceMilliseconds, double gridSpacing)
    {
        this._initialWindowSize = initialWindowSize;
        this._debounceMilliseconds = debounceMilliseconds;
        this._gridSpacing = gridSpacing;
    }

    public int DebounceMilliseconds => this._debounceMilliseconds;

    public void SetTotalRows(int totalRows)
    {
        this._totalRows = Math.Max(0, totalRows);
    }

    public int ResolveInitialWindowSize(double viewportWidth, double viewportHeight, double tileSize)
    {
        GalleryViewportMetrics viewportMetrics = ComputeViewportImageCapacity(viewportWidth, viewportHeight, tileSize);
        if (viewportMetrics.VisibleItems <= 0)
            return this._initialWindowSize;

        // With three viewports' worth of items, the window spans the visible screen plus one
        // screen of buffer on each side; e.g. 24 visible items gives max(initial, 72).
        return Math.Max(this._initialWindowSize, viewportMetrics.VisibleItems * 3);
    }

    public GalleryWindowRequest ComputeWindowRequest(
        double viewportWidth,
        double viewportHeight,
        double verticalOffset,
        double tileSize)
    {
        GalleryViewportMetrics viewportMetrics = ComputeViewportImageCapacity(viewportWidth, viewportHeight, tileSize);

        // Example with width 1000, height 600, tile 150, spacing 10: row height 160 and 6 columns;
        // offset 800 gives first row 5, bottom 1400 gives last row 8, so the visible indices are
        // 30 to 53.
        int firstVisibleRow = Math.Max(0, (int)Math.Floor(Math.Max(0d, verticalOffset) / viewportMetrics.RowHeight));
        double bottom = Math.Max(0d, verticalOffset) + Math.Max(1d, viewportHeight);
        int lastVisibleRow = Math.Max(firstVisibleRow, (int)Math.Floor(bottom / viewportMetrics.RowHeight));

        int topVisibleIndex = firstVisibleRow * viewportMetrics.Columns;
        int bottomVisibleIndex = ((lastVisibleRow + 1) * viewportMetrics.Columns) - 1;

        // Exact inequality of tile sizes triggers a relock, because double.Epsilon is the smallest
        // positive double.
        if (!this._hasLockedWindowShape ||
            Math.Abs(viewportMetrics.TileSize - this._lockedWindowShapeTileSize) > double.Epsilon)
        {
            this._lockedWindowShapeTileSize = viewportMetrics.TileSize;
            this._lockedBufferItems = Math.Max(1, viewportMetrics.VisibleItems);
            this._lockedWindowLength = Math.Max(this._initialWindowSize, viewportMetrics.VisibleItems * 3);
            this._hasLockedWindowShape = true;
        }

        int bufferItems = this._lockedBufferItems;
        // The window starts one buffer before the first visible index; with buffer 24 and top
        // index 30, the start is 6.
        int windowStart = Math.Max(0, topVisibleIndex - bufferItems);
        int resolvedWindowLength = this._lockedWindowLength;

        // When the total is known, the length, the visible indices and the start are clamped so
        // the window fits inside the total. Example: a total of 50 and a locked length of 72 give
        // length 50 and start 0.
        if (this._totalRows > 0)
        {
            resolvedWindowLength = Math.Clamp(resolvedWindowLength, 1, this._totalRows);
            int maxIndex = this._totalRows - 1;
            topVisibleIndex = Math.Clamp(topVisibleIndex, 0, maxIndex);
            bottomVisibleIndex = Math.Clamp(bottomVisibleIndex, topVisibleIndex, maxIndex);
            int maxWindowStart = Math.Max(0, this._totalRows - resolvedWindowLength);
            windowStart = Math.Clamp(windowStart, 0, maxWindowStart);
        }

        this.LastViewportColumns = viewportMetrics.Columns;
        this.LastTopVisibleIndex = topVisibleIndex;
        this.LastBottomVisibleIndex = bottomVisibleIndex;
        this.LastBufferItems = bufferItems;

        return new GalleryWindowRequest(
            windowStart,
            resolvedWindowLength,
            bufferItems,
            topVisibleIndex,
            bottomVisibleIndex);
    }

    public bool IsVisibleRangeLoaded(GalleryWindowRequest request)
    {
        if (!IsVisibleRangeCovered(request))
            return false;

        int windowStart = this._loadedWindowStartIndex;
        int windowEnd = windowStart + this._loadedWindowCount - 1;
        int bufferItems = Math.Max(1, request.BufferItems);
        // No buffer is required on a side where the window already touches the start or end of the
        // data.
        bool atStart = windowStart <= 0;
        bool atEnd = this._totalRows > 0 && windowEnd >= this._totalRows - 1;

        int topBufferCount = Math.Max(0, request.TopVisibleIndex - windowStart);
        int bottomBufferCount = Math.Max(0, windowEnd - request.BottomVisibleIndex);

        int requiredTopBuffer = atStart ? 0 : bufferItems;
        int requiredBottomBuffer = atEnd ? 0 : bufferItems;

        // Example: a window loaded at 6 with 72 items ends at 77; visible 30 to 53 leaves 24 items
        // on each side, which meets a buffer of 24.
        return topBufferCount >= requiredTopBuffer && bottomBufferCount >= requiredBottomBuffer;
    }

    public bool IsVisibleRangeCovered(GalleryWindowRequest request)
    {
        if (this._loadedWindowCount <= 0)
            return false;

        int windowStart = this._loadedWindowStartIndex;
        int windowEnd = windowStart + this._loadedWindowCount - 1;
        return request.TopVisibleIndex >= windowStart && request.BottomVisibleIndex <= windowEnd;
    }

    /// <summary>
    /// Only one pending request is remembered; it matches solely on start and length, not on
    /// version.
    /// </summary>
    public bool IsPendingDuplicate(GalleryWindowRequest request)
    {
        return this._hasPendingWindowRequest
            && this._pendingWindowStart == request.WindowStart
            && this._pendingWindowLength == request.WindowLength;
    }

    public void MarkPendingRequest(GalleryWindowRequest request)
    {
        this._hasPendingWindowRequest = true;
        this._pendingWindowStart = request.WindowStart;
        this._pendingWindowLength = request.WindowLength;
    }

    /// <summary>
    /// The slot is cleared only when the completed request matches it, so an older request
    /// finishing does not clear a newer pending one.
    /// </summary>
    public void ClearPendingRequest(GalleryWindowRequest request)
    {
        if (!this._hasPendingWindowRequest)
            return;

        if (this._pendingWindowStart == request.WindowStart && this._pendingWindowLength == request.WindowLength)
            this._hasPendingWindowRequest = false;
    }

    /// <summary>
    /// Each call returns a higher number; a completion whose version fails IsLatestRequest was
    /// superseded by a later call.
    /// </summary>
    public int BeginRequestVersion()
    {
        return ++this._windowRequestVersion;
    }

    public bool IsLatestRequest(int requestVersion)
    {
        return requestVersion == this._windowRequestVersion;
    }

    /// <summary>
    /// Only one scroll execution runs at a time; calls made meanwhile collapse into a single queued
    /// flag, and skipDebounce is OR-ed so any caller asking to skip the debounce wins.
    /// </summary>
    public bool TryStartExecution(bool skipDebounce, out bool executeWithoutDebounce)
    {
        if (this._hasInFlightScrollRequest)
        {
            this._hasQueuedScrollRequest = true;
            this._queuedSkipDebounce = this._queuedSkipDebounce || skipDebounce;
            executeWithoutDebounce = false;
            return false;
        }

        this._hasInFlightScrollRequest = true;
        executeWithoutDebounce = skipDebounce;
        return true;
    }

    /// <summary>
    /// Always releases the in-flight flag and consumes the queued state; true tells the caller to
    /// run once more with the returned debounce choice.
    /// </summary>
    public bool CompleteExecution(out bool executeWithoutDebounce)
    {
        this._hasInFlightScrollRequest = false;
        bool shouldReplayQueued = this._hasQueuedScrollRequest;
        executeWithoutDebounce = this._queuedSkipDebounce;
        this._hasQueuedScrollRequest = false;
        this._queuedSkipDebounce = false;
        return shouldReplayQueued;
    }

    public void SetLoadedWindow(GalleryWindowRequest request, int returnedCount)
    {
        this._loadedWindowStartIndex = request.WindowStart;
        // The loaded count is the number of rows actually returned, which can be less than the
        // requested length, and coverage checks use this count.
        this._loadedWindowCount = Math.Max(0, returnedCount);
        this.LastRequestedWindowStart = request.WindowStart;
        this.LastRequestedWindowLength = request.WindowLength;
    }

    public void InvalidateWindowShape()
    {
        this._hasLockedWindowShape = false;
    }

    public void UpdateSpacerHeights(double tileSize)
    {
        if (this._totalRows <= 0)
        {
            this.TopSpacerHeight = 0d;
            this.BottomSpacerHeight = 0d;
            return;
        }

        // Columns come from the most recent ComputeWindowRequest, so that call must precede this
        // one for the spacers to match the current layout.
        int columns = Math.Max(1, this.LastViewportColumns);
        double rowHeight = Math.Max(1d, tileSize) + this._gridSpacing;

        int loadedStartRow = this._loadedWindowStartIndex / columns;
        int loadedEndAnchor = this._loadedWindowCount > 0
            ? this._loadedWindowStartIndex + this._loadedWindowCount - 1
            : this._loadedWindowStartIndex;
        // Example: 6 columns with a window at 6 holding 72 items gives rows 1 to 12; a total of
        // 300 gives 50 grid rows, so the spacers are 1 row above and 37 rows below.
        int loadedEndRow = Math.Max(loadedStartRow, loadedEndAnchor / columns);
        int totalRowsCount = (int)Math.Ceiling(_totalRows / (double)columns);

        int topSpacerRows = Math.Max(0, loadedStartRow);
        // The subtraction of one accounts for the loaded end row itself; Math.Max keeps the bottom
        // spacer at zero or more.
        int bottomSpacerRows = Math.Max(0, (totalRowsCount - loadedEndRow) - 1);

        this.TopSpacerHeight = topSpacerRows * rowHeight;
        this.BottomSpacerHeight = bottomSpacerRows * rowHeight;
    }

    private GalleryViewportMetrics ComputeViewportImageCapacity(double viewportWidth, double viewportHeight, double tileSize)
    {
        double width = Math.Max(0d, viewportWidth);
        double height = Math.Max(0d, viewportHeight);
        double resolvedTileSize = Math.Max(1d, tileSize);
        double cellSpan = resolvedTileSize + this._gridSpacing;
        double rowHeight = resolvedTileSize + this._gridSpacing;

        if (width <= 1d || height <= 1d)
            return new GalleryViewportMetrics(Columns: 1, VisibleRows: 1, VisibleItems: 0, RowHeight: rowHeight, TileSize: resolvedTileSize);

        // Adding one spacing to the width reflects that n tiles need n tile widths plus only n - 1
        // gaps; 1010 / 160 floors to 6 columns.
        int columns = Math.Max(1, (int)Math.Floor((width + this._gridSpacing) / cellSpan));
        // Ceiling counts a partly visible row as visible; 610 / 160 = 3.81 rounds up to 4 rows.
        int visibleRows = Math.Max(1, (int)Math.Ceiling((height + this._gridSpacing) / rowHeight));
        int visibleItems = Math.Max(1, columns * visibleRows);

        return new GalleryViewportMetrics(columns, visibleRows, visibleItems, rowHeight, resolvedTileSize);
    }
}
