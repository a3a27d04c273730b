using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SyreTo.Core.Configuration;
using SyreTo.Core.DataBase;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using System.Diagnostics;
using System.Linq;

namespace SyreTo.Core.Services.Search;

/// <summary>
/// Service implementation for searching images using strongly typed SearchFilter objects.
/// Uses IQueryable (IDbContextFactory) for lightweight filter operations and DTO (IQueryable) for list data.
///
/// Three memory caches (all lazy, all invalidated together by <see cref="ClearCache()"/>):
/// <list type="bullet">
/// <item>
/// <description><b>search_count_</b> -&gt; total image count for a filter (cheap projection scalar query)</description>
/// </item>
/// <item>
/// <description><b>search_search_</b> -&gt; page of <see cref="ImageSummaryDto"/> plus total counts</description>
/// </item>
/// <item>
/// <description><b>detail_&lt;imageId&gt;</b> -&gt; full <see cref="ImageModel"/> for the preview / detail view</description>
/// </item>
/// </list>
/// </summary>
public partial class SearchService : ISearchService
{
    private readonly IDbContextFactory<SyreTo_DbContext> dbContextFactory;
    private readonly IMemoryCache _cache;
    private readonly ILogger<SearchService> _logger;
    private readonly LiveGallerySettings? _settings;
    private const int CacheDurationMinutes = 5;
    private const int DetailCacheSize = 10_000;

    /// <summary>
    /// Estimated bytes per <see cref="ImageSummaryDto"/> for safety-net cache size estimation.
    /// The primary size metric is the item count (GroupBy mode cap).
    /// </summary>
    private const long EstimatedBytesPerSummaryDto = 160;

    /// <summary>Fixed overhead for the collection wrapper + list.</summary>
    private const long ListOverheadBytes = 64;

    /// <summary>
    /// Bumped by <see cref="ClearCache()"/>. Folded into every cache key so that stale entries
    /// from previous generations become permanently unreachable the instant a mutation
    /// (scan/rescan/favorite/delete) drops the previous generation.
    /// </summary>
    private long _cacheGeneration;

    /// <param name="settings">
    /// Optional app settings. When <see cref="LiveGallerySettings.DiagnosticLogging"/> is
    /// <see cref="DiagnosticLogLevel.Trace"/>, the executed SQL for each row-fetch query is written to the debug log.
    /// </param>
    /// <param name="logger">Optional logger; pass null to suppress output.</param>
    public SearchService(
        IDbContextFactory<SyreTo_DbContext> dbContextFactory,
        IMemoryCache cache,
        LiveGallerySettings? settings = null,
        ILogger<SearchService>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(dbContextFactory);
        ArgumentNullException.ThrowIfNull(cache);
        this.dbContextFactory = dbContextFactory;
        _cache = cache;
        _settings = settings;
        // A null logger is replaced by the no-op logger so later calls need no null checks.
        _logger = logger ?? NullLogger<SearchService>.Instance;
    }

    /// <summary>
    /// Enforces that GroupBy is always Date (month/year only).
    /// This ensures native SQL execution and avoids client-side materialization.
    /// </summary>
    private void EnforceDateGrouping(SearchFilter filter, string operationName)
    {
        ArgumentNullException.ThrowIfNull(filter);

        // Mutates the caller's filter in place, so the forced Date grouping persists on that
        // object after the call.
        if (filter.GroupBy != GroupingMode.Date)
        {
            var original = filter.GroupBy;
            filter.GroupBy = GroupingMode.Date;

            // The notice is logged at any configured level from Error upward; with no settings it
            // stays silent.
            if (_settings?.DiagnosticLogging >= DiagnosticLogLevel.Error)
            {
                LiveGalleryLogger.Instance?.LogInformation(
                    $"[SearchService] {operationName}: forcing GroupBy from {original} to Date (month/year only mode).");
            }
        }
    }

    private bool IsSqlProfilingEnabledForRowFetch() =>
        SearchDiagnosticsPolicy.ShouldLogRowFetchSql(_settings?.DiagnosticLogging ?? DiagnosticLogLevel.None);

    /// <summary>
    /// Logs generated SQL only when <see cref="DiagnosticLogLevel.Trace"/> is configured.
    /// Do not call <see cref="EntityFrameworkQueryableExtensions.ToQueryString"/> on the hot path otherwise.
    /// Uses <see cref="LiveGalleryLogger"/> so messages appear in Debug Output / Console like other backend diagnostics.
    /// </summary>
    private void LogSqlForRowFetch(string operationName, IQueryable query)
    {
        // ToQueryString builds the full SQL text, so it is skipped unless row-fetch profiling is
        // enabled.
        if (!IsSqlProfilingEnabledForRowFetch())
            return;

        try
        {
            var sql = query.ToQueryString();
            LiveGalleryLogger.Instance?.LogInformation(
                $"[SearchService] SQL {operationName}:{Environment.NewLine}{sql}");
        }
        catch (InvalidOperationException ex)
        {
            LiveGalleryLogger.Instance?.LogWarning(
                $"[SearchService] SQL capture failed for {operationName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Searches for images using a SearchFilter and returns paginated results with thumbnail metadata.
    /// </summary>
    /// <param name="filter">SearchFilter object with filter criteria and pagination parameters.</param>
    /// <param name="thumbnailDirectory">Cache directory for resolving DTO thumbnail paths.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>
    /// ImageSummaryCollection with paginated results, total results count, and total images in database count.
    /// </returns>
    /// 
    public async Task<ImageSummaryCollection> SearchAsync(
        SearchFilter filter,
        string thumbnailDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(thumbnailDirectory);

        // GroupBy must already be set by the caller before invoking SearchAsync;
        // Date grouping is not enforced here.

        if (filter == null)
            filter = SearchFilter.Empty;

        // A negative offset becomes 0 and a non-positive Take becomes a page of 50; these values
        // feed the query, while the cache key comes from the filter hash.
        var offset = filter.Offset < 0 ? 0 : filter.Offset;
        var take = filter.Take <= 0 ? 50 : filter.Take;
        var filterHash = GetFilterHash(filter, converted: true);
        // The generation is read once per call, so a result computed while ClearCache runs is
        // stored under the old generation and never served after it. Example: generation 3 becomes
        // 4 mid-query, the entry lands in "search_search_3_..." and is unreachable.
        var cacheKey = $"search_search_{_cacheGeneration}_{filterHash}";

        // A cached null is treated as a miss, so the query reruns rather than returning null to
        // the caller.
        if (_cache.TryGetValue(cacheKey, out ImageSummaryCollection? cachedResult) && cachedResult != null)
        {
            _logger.LogTrace("Cache HIT — {Count} results (total {Total})", cachedResult.Items.Count, cachedResult.TotalImages);
            return cachedResult;
        }

        LiveGalleryLogger.Instance?.LogDebug(
            $"[SearchService] SearchAsync cache miss. Offset={offset} Take={take} Filter={filter.GetDescription()}");

        // CRITICAL: Create a new context per call to avoid thread-safety issues with concurrent queries.
        // DbContext is NOT thread-safe; a fresh context guarantees no shared mutable state across calls.
        using var db = dbContextFactory.CreateDbContext();

        // This total ignores the filter and counts every valid, available image, giving the
        // library size shown alongside the filtered total.
        var totalInDb = await db.ImageEntities
            .AsNoTracking()
            .Where(i => i.IsValidImage == true)
            .Where(i => i.AvailabilityState == ImageAvailabilityState.Available)
            .CountAsync(cancellationToken)
            .ConfigureAwait(false);

        // The same validity and availability predicates are repeated here so filtered counts and
        // pages never include images the library total excludes.
        var query = db.ImageEntities
            .AsNoTracking()
            .Where(i => i.IsValidImage == true)
            .Where(i => i.AvailabilityState == ImageAvailabilityState.Available);

        // Apply filtering
        query = ApplyFilter(query, filter, db.TaggedEntities.AsNoTracking());

        // Get total count of results matching filter
        var totalCount = await GetCountInternalAsync(query, filter, filterHash, cancellationToken);

        // Count images in DB that have at least one thumbnail
        var totalWithThumbnails = await query
            .Where(i => i.ThumbnailItems.Any())
            .CountAsync(cancellationToken)
            .ConfigureAwait(false);

        // Sorting is applied only after all counts so the count queries carry no ORDER BY, and
        // before Skip/Take so paging is stable.
        query = ApplySorting(query, filter);

        var images = await query.Skip(offset).Take(take)
            .ProjectToSummaryDto(thumbnailDirectory)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (_logger.IsEnabled(LogLevel.Trace))
            _logger.LogTrace("Query returned {Count} items of {Total} total", images.Count, totalCount);

        var result = new ImageSummaryCollection
        {
            Items = images,
            TotalImagesInDatabase = totalInDb,
            TotalImagesWithThumbnails = totalWithThumbnails,
            TotalImages = totalCount
        };

        // Estimate size from item count (DTO objects are mostly references, so we use a fixed
        // per-item estimate). This keeps the cache within the admitted item/cost budget.
        var estimatedSize = ListOverheadBytes + (images.Count * EstimatedBytesPerSummaryDto);
        var cacheEntryOptions = new MemoryCacheEntryOptions()
            .SetAbsoluteExpiration(TimeSpan.FromMinutes(CacheDurationMinutes))
            .SetSize(estimatedSize);

        // Entries live at most five minutes even without ClearCache, which bounds staleness and
        // reclaims entries from previous generations.
        _cache.Set(cacheKey, result, cacheEntryOptions);

        return result;
    }

    /// <summary>
    /// Gets the total count of matching images using a SearchFilter without fetching full data.
    /// Uses an internal result cache keyed by filter hash to avoid re-counting identical filters within 5 minutes.
    /// Lightweight method that only executes the cheap scalar count query.
    /// </summary>
    /// <param name="filter">SearchFilter object with filter criteria.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>Count of matching images.</returns>
    public async Task<int> GetCountAsync(
        SearchFilter filter,
        CancellationToken cancellationToken = default)
    {
        if (filter == null)
            filter = SearchFilter.Empty;

        var filterHash = GetFilterHash(filter, converted: true);
        var cacheKey = $"search_count_{_cacheGeneration}_{filterHash}";

        // The count is cached as an int, so zero is a valid cached value and is returned as a hit.
        if (_cache.TryGetValue(cacheKey, out int cachedCount))
        {
            _logger.LogTrace("Count cache HIT: {Count}", cachedCount);
            return cachedCount;
        }

        // CRITICAL: Create a new context per call to avoid ChangeTracker state accumulation.
        using var db = dbContextFactory.CreateDbContext();
        // A fresh context per call keeps concurrent counts from sharing one context.
        IQueryable<ImageEntity> query = db.ImageEntities
            .AsNoTracking()
            .Where(i => i.IsValidImage == true)
            .Where(i => i.AvailabilityState == ImageAvailabilityState.Available);
        query = ApplyFilter(query, filter, db.TaggedEntities.AsNoTracking());

        var count = await query.CountAsync(cancellationToken).ConfigureAwait(false);
        // Uses the shared count options rather than the per-entry size estimate used for pages.
        _cache.Set(cacheKey, count, _countCacheOptions);
        _logger.LogTrace("Count cached: {Count}", count);
        return count;
    }

    /// <summary>
    /// Drops every cached search, count and detail entry, regardless of filter.
    /// Called after any mutation that could change the result of a cached query:
    /// scan commit, rescan completion, favorite toggle, delete-from-disk (move-to-recycle-bin).
    /// Because the cache lives in the long-lived singleton <see cref="IMemoryCache"/>, stale
    /// entries would otherwise survive the single-window -&gt; multi-window transition.
    ///
    /// Implemented by incrementing <see cref="_cacheGeneration"/>, which is folded into every
    /// cache key. Entries from the prior generation are implicitly unreachable and are
    /// reclaimed by the <see cref="IMemoryCache"/> absolute expiration.
    /// </summary>
    public void ClearCache()
    {
        // Interlocked keeps concurrent invalidations from losing an increment; each call moves
        // every search, count and detail key to a new generation at once.
        System.Threading.Interlocked.Increment(ref _cacheGeneration);
    }

    /// <summary>
    /// Drops only the exact cached search/count entries for a single filter. Kept for call sites that
    /// know precisely which filter changed; most callers should prefer <see cref="ClearCache()"/>
    /// for correctness across the single-window -&gt; multi-window transition.
    /// </summary>
    /// <param name="filter">The filter whose cached entries should be dropped.</param>
    public void ClearCache(SearchFilter filter)
    {
        if (filter == null)
            return;
        // These keys are built by GenerateCacheKey, while the lookups in SearchAsync and
        // GetCountAsync build their keys inline with the generation folded in, so removal only
        // affects entries whose keys match exactly.
        var searchKey = GenerateCacheKey(filter, "search", converted: true);
        var countKey = GenerateCacheKey(filter, "count", converted: true);
        _cache.Remove(searchKey);
        _cache.Remove(countKey);
    }

    /// <summary>
    /// Gets a single image with fully loaded details.
    /// </summary>
    public async Task<ImageModel?> GetDetailAsync(
        int imageId,
        ILiveGallerySettings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // The detail key carries the generation too, so a favorite or delete followed by
        // ClearCache also hides cached previews without enumerating them.
        var cacheKey = $"detail_{_cacheGeneration}_{imageId}";

        if (_cache.TryGetValue(cacheKey, out ImageModel? cachedDetail) && cachedDetail != null)
        {
            return cachedDetail;
        }

        using var db = dbContextFactory.CreateDbContext();
        // Split query loads each included collection in its own SQL statement, avoiding the row
        // multiplication of joining metadata, thumbnails and faces together.
        var entity = await db.ImageEntities
            .Where(e => e.Id == imageId)
            .AsNoTracking()
            .Include(e => e.StorageDirectory)
                .ThenInclude(d => d!.StorageVolume)
            .Include(e => e.MetadataItems)
            .Include(e => e.ThumbnailItems)
            .Include(e => e.Faces)
                .ThenInclude(f => f.Person)
            .AsSplitQuery()
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // An unknown id yields null and nothing is cached, so a later insert of that id is found
        // on the next call.
        if (entity == null)
            return null;

        var model = new ImageModel
        {
            Id = entity.Id,
            FilePath = entity.FullPath,
            Title = entity.FileName,
            DateImageCreated = entity.DateImageCreated,
            DateFileCreated = entity.DateFileCreated,
            FileSize = entity.FileSizeBytes,
            Width = entity.Width,
            Height = entity.Height,
            IsValidImage = entity.IsValidImage,
            IsSupportedImageFormat = entity.IsSupportedImageFormat,
            MetadataItems = entity.MetadataItems.Select(m => new Models.ImageMetadataItemModel
            {
                Group = m.Group,
                Key = m.Key,
                Value = m.Value
            }).ToList(),
            Thumbnails = entity.ThumbnailItems.Select(t => t.ToThumbnailModel(settings)).ToList(),
            Faces = entity.Faces.Select(f => f.ToFaceModel()).ToList()
        };

        _cache.Set(cacheKey, model, _detailCacheOptions);
        return model;
    }
}
