using SyreTo.Core.Configuration;
using SyreTo.Core.Models;
using SyreTo.Core.Models.Gallery;

namespace SyreTo.Core.Services.Search;

/// <summary>
/// Filtered, sorted and paged image search, the gallery's grouped views and the photo view's neighbours.
/// </summary>
public interface ISearchService
{
    Task<ImageSummaryCollection> SearchAsync(SearchFilter filter, string thumbnailDirectory, CancellationToken cancellationToken = default);
    Task<int> GetCountAsync(SearchFilter filter, CancellationToken cancellationToken = default);
    void ClearCache();
    void ClearCache(SearchFilter filter);
    Task<ImageModel?> GetDetailAsync(int imageId, ILiveGallerySettings settings, CancellationToken cancellationToken = default);
    Task<List<ImageGroup>> GetGroupedResultsAsync(SearchFilter filter, CancellationToken cancellationToken = default);
    Task<List<GalleryImageDisplayModel>> GetGalleryImagesForGroupAsync(SearchFilter filter);
    /// <summary>One page of the flat gallery: month header rows and image tile rows from <paramref name="offset"/>.</summary>
    Task<FlatGalleryPageResult> GetFlatGalleryStreamAsync(SearchFilter filter, string thumbnailDirectory, int offset, int limit, CancellationToken cancellationToken = default);
    Task<GallerySnapshotDescriptor> GetGallerySnapshotAsync(SearchFilter filter, CancellationToken cancellationToken = default);
    Task<AdjacentImagesResult> GetAdjacentImagesAsync(int imageId, SearchFilter filter, int beforeCount, int afterCount, CancellationToken cancellationToken = default);
}
