/*
 * Builds and owns the image collection that a gallery view binds to, backed by offset-based
 * database queries with an optional search filter. Each InitializeAsync call replaces the
 * collection. It detaches the handlers from the old collection, creates a new one over an offset
 * fetch delegate, loads the first page and records the total. It then forwards the new
 * collection's change events as a change of Images. The two loading callbacks are handed to each
 * new collection.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SyreTo.Winui3.Services.Display;

/// <summary>
/// Data service for image display with virtualization support.
/// </summary>
public class ImageDisplayDataService : ObservableObject
{
    private VirtualizingCollection? _images;
    private readonly SyreTo.Core.Services.LiveGalleryManager _liveGalleryManager;
    /// <summary>
    /// This is passed as the collection's default page size, which is only the count requested by
    /// its first load.
    /// </summary>
    private const int PageSize = 100;

    public Action<bool>? SetLoadingState;
    public Action<bool>? SetParentLoadingState;

    /// <summary>
    /// Set from the total reported with the first page after each InitializeAsync; later page loads
    /// leave it unchanged.
    /// </summary>
    public int Totalitems { get; set; }

    public VirtualizingCollection? Images => _images;

    public ImageDisplayDataService(SyreTo.Core.Services.LiveGalleryManager liveGalleryManager, Action<bool>? setLoadingState, Action<bool>? setParentLoadingState)
    {
        _liveGalleryManager = liveGalleryManager ?? throw new ArgumentNullException(nameof(liveGalleryManager));
        if (setLoadingState != null) SetLoadingState = setLoadingState;
        if (setParentLoadingState != null) SetParentLoadingState = setParentLoadingState;
    }

    private Func<int, int, Task<SyreTo.Core.Models.ImageModelCollection>> GetFetchFunctionOffset(string? searchText)
    {
        // The arguments are a start offset and a count, matching how the collection calls its
        // fetch delegate: the number of items already held, then its page size. A null search
        // becomes an empty string.
        return async (offset, take) =>
        {
            System.Diagnostics.Debug.WriteLine($"[Loader] Fetch segment offset={offset}, take={take}");
            try
            {
                string safeSearch = searchText ?? string.Empty;
                var result = await _liveGalleryManager.DatabaseService
                    .GetAllImagesByOffsetAsync(
                        offset,
                        take,
                        safeSearch,
                        System.Threading.CancellationToken.None)
                    .ConfigureAwait(false);

                System.Diagnostics.Debug.WriteLine($"[Loader] Fetched {result.ImageModels.Count} images (offset={offset}, take={take}), TotalImages: {result.TotalImages}");
                return result;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[Loader] Exception: " + ex.Message);
                return new SyreTo.Core.Models.ImageModelCollection();
            }
        };
    }

    private Func<int, int, Task<SyreTo.Core.Models.ImageModelCollection>> GetFetchFunctionPaged(string? searchText)
    {
        return async (pageIndex, pageSize) =>
        {
            System.Diagnostics.Debug.WriteLine($"[Loader] Fetching page {pageIndex}, size {pageSize}");
            try
            {
                string safeSearch = searchText ?? string.Empty;
                var result = await _liveGalleryManager.DatabaseService
                    .GetAllImagesAsync(
                        pageIndex,
                        pageSize,
                        safeSearch,
                        System.Threading.CancellationToken.None)
                    .ConfigureAwait(false);

                System.Diagnostics.Debug.WriteLine($"[Loader] Fetched {result.ImageModels.Count} images, TotalImages: {result.TotalImages}");
                return result;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[Loader] Exception: " + ex.Message);
                return new SyreTo.Core.Models.ImageModelCollection();
            }
        };
    }

    /// <summary>
    /// Call this on a UI thread, because the new collection captures that thread's DispatcherQueue
    /// and throws InvalidOperationException otherwise. Call it again to apply a new search text.
    /// </summary>
    public async Task InitializeAsync(string? searchText = null)
    {
        // Unsubscribe from previous collection events if any
        if (_images != null)
        {
            (_images as System.ComponentModel.INotifyPropertyChanged)!.PropertyChanged -= Images_PropertyChanged;
            (_images as System.Collections.Specialized.INotifyCollectionChanged)!.CollectionChanged -= Images_CollectionChanged;
        }

        // The old collection's handlers were removed first, so a replaced collection no longer
        // raises Images notifications here.
        var fetchFunc = GetFetchFunctionOffset(searchText);
        _images = new VirtualizingCollection(fetchFunc, PageSize, SetLoadingState, SetParentLoadingState);
        // Because of ConfigureAwait(false), the rest of this method may continue off the UI
        // thread.
        await _images.InitializeAsync().ConfigureAwait(false);
        // Subscribing only after the first load means the first page's Add notifications are not
        // forwarded; only later pages trigger Images updates.
        Totalitems = _images.TotalCount;

        // Subscribe to new collection events
        (_images as System.ComponentModel.INotifyPropertyChanged)!.PropertyChanged += Images_PropertyChanged;
        (_images as System.Collections.Specialized.INotifyCollectionChanged)!.CollectionChanged += Images_CollectionChanged;
    }

    private void Images_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs? e)
    {
        if (e == null) return;

        System.Diagnostics.Debug.WriteLine($"[Images_PropertyChanged] Property: {e.PropertyName}, Count: {_images?.Count ?? 0}");

        // Any inner property or collection change is reported as a change of Images as a whole.
        OnPropertyChanged(nameof(Images));
    }

    private void Images_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs? e)
    {
        if (e == null) return;

        System.Diagnostics.Debug.WriteLine($"[Images_CollectionChanged] Action: {e.Action}, NewItems: {e.NewItems?.Count}, OldItems: {e.OldItems?.Count}, Count: {_images?.Count ?? 0}");

        OnPropertyChanged(nameof(Images));
    }
}
