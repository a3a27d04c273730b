/*
 * Holds image models in an observable list and appends them page by page from a fetch delegate
 * that takes an offset and a count, serving as an incremental source for list controls. Each load
 * fetches at the current offset, adds every returned model and advances the offset by that number.
 * HasMoreItems turns off once a page comes back short or the fetch throws. A busy flag turns away
 * overlapping loads. The four-argument constructor must run on a thread with a DispatcherQueue,
 * and InitializeAsync loads the first page only while the collection is empty.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices.WindowsRuntime;
using SyreTo.Core.Models;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Data;
using Windows.Foundation;

namespace SyreTo.Winui3.Services.Display;

/// <summary>
/// Incremental loading collection that lazy-loads records from the database in pages.
/// </summary>
public class VirtualizingCollection : ObservableCollection<SyreTo.Core.Models.ImageModel>, ISupportIncrementalLoading, IItemsRangeInfo, IDisposable
{
    private readonly Func<int, int, Task<SyreTo.Core.Models.ImageModelCollection>> _fetchFunc;
    private readonly List<SyreTo.Core.Models.ImageModel> _items;
    /// <summary>
    /// This only sets the count that InitializeAsync requests; the fetch size for each load comes
    /// from _pageSize.
    /// </summary>
    private readonly int _defaultPageSize;
    private int _totalCount;
    private int _currentOffset;
    private bool _isLoading;
    private readonly DispatcherQueue? _uiDispatcherQueue;  // make nullable so background ctor doesn't need the UI queue

    private readonly Action<bool>? _setLoadingState;
    private readonly Action<bool>? _setParentLoadingState;

    /// <summary>
    /// Reports false while a load is running, so a list control won't request another page in the
    /// middle of a load.
    /// </summary>
    public bool HasMoreItems
    {
        get { return _hasMoreItems && !_isLoading; }
    }

    public int TotalCount
    {
        get { return _totalCount; }
    }

    /// <summary>
    /// Keep the original constructor for UI-thread usage.
    /// </summary>
    public VirtualizingCollection(Func<int, int, Task<ImageModelCollection>> fetchFunc, int defaultPageSize, Action<bool>? setLoadingState, Action<bool>? setParentLoadingState)
        : this(fetchFunc, defaultPageSize, setLoadingState, setParentLoadingState, useDispatcher: true)
    {
    }

    public void RangesChanged(ItemIndexRange visibleRange, IReadOnlyList<ItemIndexRange> trackedItems)
    {
        // Stub implementation to satisfy the IItemsRangeInfo interface
    }

    private readonly object _syncRoot = new();

    /// <summary>
    /// Number of items requested per fetch, and the threshold used to decide that the end was
    /// reached.
    /// </summary>
    int _pageSize = 400;
    bool _hasMoreItems = true;


    public VirtualizingCollection(
        Func<int, int, Task<ImageModelCollection>> fetchFunc,
        int defaultPageSize,
        Action<bool>? setLoadingState,
        Action<bool>? setParentLoadingState,
        bool useDispatcher)
    {
        _fetchFunc = fetchFunc ?? throw new ArgumentNullException(nameof(fetchFunc));
        // Zero or negative sizes fall back to 500.
        _defaultPageSize = defaultPageSize > 0 ? defaultPageSize : 500;
        _setLoadingState = setLoadingState;
        _setParentLoadingState = setParentLoadingState;

        _items = new List<ImageModel>();
        _totalCount = 0;
        _currentOffset = 0;

        if (useDispatcher)
        {
            // Capture dispatcher queue on UI thread (this ctor is normally called from UI).
            _uiDispatcherQueue = DispatcherQueue.GetForCurrentThread()
                                 ?? throw new InvalidOperationException("Must be constructed on UI thread to capture DispatcherQueue.");
        }
        else
        {
            // background-thread safe: no DispatcherQueue captured
            _uiDispatcherQueue = null;
        }
    }

    private bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (_isLoading != value)
            {
                _isLoading = value;
                _setLoadingState?.Invoke(_isLoading);
                _setParentLoadingState?.Invoke(_isLoading);
            }
        }
    }

    public int CurrentOffset
    {
        get { return _currentOffset; }
    }

    /// <summary>
    /// Load first page explicitly (useful when constructor captured UI queue on main thread).
    /// </summary>
    public async Task InitializeAsync()
    {
        if (Count == 0 && HasMoreItems)
        {
            System.Diagnostics.Debug.WriteLine("[VC] InitializeAsync: loading first page");
            await LoadMoreItemsAsync((uint)_defaultPageSize).AsTask().ConfigureAwait(false);
        }
    }

    public IAsyncOperation<LoadMoreItemsResult> LoadMoreItemsAsync(uint count)
    {
        System.Diagnostics.Debug.WriteLine($"SimpleImageIncrementalCollection: LoadMoreItemsAsync requested {count} items at offset {_currentOffset}");
        return AsyncInfo.Run(async (cancellationToken) =>
        {
            // An overlapping call returns zero items at once instead of waiting for the running
            // load.
            if (_isLoading)
                return new LoadMoreItemsResult { Count = 0 };

            _isLoading = true;
            try
            {
                // Each fetch asks for _pageSize items whatever count was passed, so the request
                // for 100 from InitializeAsync still fetches 400.
                int take = _pageSize;
                ImageModelCollection? result = await _fetchFunc(_currentOffset, _pageSize);

                int loaded = 0;
                if (result != null && result.ImageModels != null)
                {
                    // The total is refreshed from every page that returns a list; a null result
                    // leaves both the total and the offset unchanged.
                    _totalCount = result.TotalImages;
                    foreach (var model in result.ImageModels)
                    {
                        Add(model);
                        loaded++;
                    }
                }

                _currentOffset += loaded;

                // A short page marks the end. With 950 matches, the loads return 400, 400 and then
                // 150, and since 150 < 400 loading stops at offset 950. With exactly 800 matches,
                // one more empty fetch is needed before loading stops.
                if (loaded < take)
                {
                    _hasMoreItems = false;
                }

                return new LoadMoreItemsResult { Count = (uint)loaded };
            }
            catch
            {
                _hasMoreItems = false;
                return new LoadMoreItemsResult { Count = 0 };
            }
            finally
            {
                _isLoading = false;
            }
        });
    }

    public void Dispose()
    {
    }
}
