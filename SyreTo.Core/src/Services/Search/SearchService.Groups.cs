/*
 * Builds date-grouped views of the gallery: a list of month groups with counts, the thumbnail
 * images of one group, and a flat paged stream of rows in which each group contributes one header
 * row followed by one tile row per image that has a thumbnail. Each query starts from valid,
 * available images, is narrowed by ApplyFilter with the tagged-entity set, and then by a month
 * range or the pre-1900 "date-unknown" cutoff. Results are kept in the memory cache under keys
 * that combine the cache generation with a filter hash, so a new generation or a different filter
 * misses earlier entries. The flat stream computes each group's starting row index once per
 * filter, then walks those spans and fetches from the database only the images that fall inside
 * the requested window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using SyreTo.Core.Configuration;
using SyreTo.Core.Models;
using SyreTo.Core.Models.Gallery;
using SyreTo.Core.DataBase;
using SyreTo.Core.Logging;

namespace SyreTo.Core.Services.Search
{
    public partial class SearchService : ISearchService
    {
        /// <summary>
        /// Returns month groups for the filter, newest month first, serving repeat calls from the
        /// cache until the entry expires.
        /// </summary>
        public async Task<List<ImageGroup>> GetGroupedResultsAsync(
            SearchFilter filter, CancellationToken cancellationToken = default)
        {
            // A null filter is treated as the empty filter rather than rejected, unlike
            // GetGalleryImagesForGroupAsync, which throws.
            filter ??= SearchFilter.Empty;
            EnforceDateGrouping(filter, nameof(GetGroupedResultsAsync));
            // The null check on _settings leaves diagnostics off when no settings object is
            // present.
            bool enableDiagnostics = _settings?.EnableGalleryLoadDiagnostics == true;

            var cacheKey = GenerateCacheKey(filter, "grouped");

            // On a hit, the list instance held by the cache is returned, so every caller for the
            // same key receives that same list.
            if (_cache.TryGetValue(cacheKey, out List<ImageGroup>? cached) && cached != null)
            {
                if (enableDiagnostics)
                    LiveGalleryLogger.Instance?.LogInformation($"[SearchService] GetGroupedResultsAsync cache HIT: {filter.GroupBy} — {cached.Count} groups (from cache)");
                else
                    _logger.LogTrace("Grouped cache HIT: {GroupBy} — {Count} groups", filter.GroupBy, cached.Count);
                return cached;
            }

            if (enableDiagnostics)
                LiveGalleryLogger.Instance?.LogInformation($"[SearchService] GetGroupedResultsAsync cache MISS: {filter.GroupBy} — querying database...");
            else
                _logger.LogTrace("Grouped cache MISS: {GroupBy}", filter.GroupBy);

            var sw = Stopwatch.StartNew();

            {
                // The context is disposed when this block exits, after the query has been fully
                // materialized into the result list.
                using var db = dbContextFactory.CreateDbContext();

                // Only images explicitly marked valid pass here, so rows whose IsValidImage is
                // null are excluded from the group counts.
                var query = db.ImageEntities.AsNoTracking()
                    .Where(i => i.IsValidImage == true)
                    .Where(i => i.AvailabilityState == ImageAvailabilityState.Available);

                query = ApplyFilter(query, filter, db.TaggedEntities.AsNoTracking());

                var result = await GetDateGroupsAsync(query, cancellationToken).ConfigureAwait(false);
                sw.Stop();

                if (enableDiagnostics)
                    LiveGalleryLogger.Instance?.LogInformation($"[SearchService] GetGroupedResultsAsync: {filter.GroupBy} returned {result.Count} groups in {sw.ElapsedMilliseconds}ms");
                else
                    _logger.LogDebug("Grouped query {GroupBy}: {Count} groups in {Ms}ms",
                        filter.GroupBy, result.Count, sw.ElapsedMilliseconds);

                // Estimated byte size of the entry, at roughly 192 bytes per group plus list
                // overhead; 50 groups give ListOverheadBytes + 9600. A size must be supplied when
                // the memory cache has a SizeLimit, and it counts against that limit.
                var size = ListOverheadBytes + result.Count * 192L;
                var cacheOptions = new MemoryCacheEntryOptions()
                    .SetAbsoluteExpiration(TimeSpan.FromMinutes(CacheDurationMinutes))
                    .SetSize(size);
                _cache.Set(cacheKey, result, cacheOptions);

                return result;
            }
        }

        /// <summary>
        /// Loads the thumbnail images of a single group, identified by filter.GroupKey, in the same
        /// order that the flat gallery uses for its tiles.
        /// </summary>
        public async Task<List<GalleryImageDisplayModel>> GetGalleryImagesForGroupAsync(SearchFilter filter)
        {
            ArgumentNullException.ThrowIfNull(filter);

            // An empty or whitespace GroupKey cannot be mapped to a date range, so it is rejected
            // before any cache lookup or query.
            if (string.IsNullOrWhiteSpace(filter.GroupKey))
                throw new ArgumentException("GroupKey must be set to identify the target group.", nameof(filter));

            var thumbDir = _settings?.Directory_Thumbnails ?? string.Empty;
            // The group key is appended after the filter hash, so each group under the same filter
            // gets its own cache entry.
            var cacheKey = $"search_group_images_{_cacheGeneration}_{GetFilterHash(filter)}_{filter.GroupKey}";

            if (_cache.TryGetValue(cacheKey, out List<GalleryImageDisplayModel>? cached) && cached != null)
            {
                _logger.LogTrace("GetImagesForGroupAsync cache HIT: {GroupKey} — {Count} images",
                    filter.GroupKey, cached.Count);
                return cached;
            }

            using var db = dbContextFactory.CreateDbContext();

            var query = db.ImageEntities.AsNoTracking()
                .Where(i => i.IsValidImage == true)
                .Where(i => i.AvailabilityState == ImageAvailabilityState.Available);

            // The group filter is applied after the general filter, so it only narrows results
            // that already match the search criteria.
            query = ApplyFilter(query, filter, db.TaggedEntities.AsNoTracking());

            // Narrow down to the specific group
            query = ApplyGroupKeyFilter(query, filter.GroupKey);

            // Sort by date descending,
            // so group members are ordered consistently with
            // the main gallery (ThumbnailLoadingQueue sorting correspondence)
            query = query
                .Where(i => i.HasThumbnail)
                .OrderByDescending(i => i.DateImageCreated)
                .ThenBy(i => i.Id);

            // The query has no cancellation token, so once started it runs to completion.
            var dtos = await query
                .ProjectToSummaryDto(thumbDir)
                .ToListAsync()
                .ConfigureAwait(false);

            // Null thumbnail or file paths become empty strings, so the display models never carry
            // null paths.
            var result = dtos
                .Select(dto => new GalleryImageDisplayModel(dto.Id, dto.ThumbnailPath ?? string.Empty)
                {
                    OriginalFileNameAndPath = dto.FilePath ?? string.Empty,
                })
                .ToList();

            // Estimated at about 200 bytes per image for the size-limited cache; 30 images give
            // ListOverheadBytes + 6000.
            var size = ListOverheadBytes + result.Count * 200L;
            var cacheOptions = new MemoryCacheEntryOptions()
                .SetAbsoluteExpiration(TimeSpan.FromMinutes(CacheDurationMinutes))
                .SetSize(size);
            _cache.Set(cacheKey, result, cacheOptions);

            _logger.LogDebug(
                "GetImagesForGroupAsync: {GroupKey} — {Count} images loaded",
                filter.GroupKey, result.Count);

            return result;
        }

        /// <summary>
        /// Turns a group key back into a date predicate: "date-unknown" selects images created
        /// before 1900, "yyyy-MM" selects one calendar month, and any other key matches nothing.
        /// </summary>
        private IQueryable<ImageEntity> ApplyGroupKeyFilter(IQueryable<ImageEntity> query, string groupKey)
        {
            // This cutoff is the boundary below which a creation date counts as unknown.
            // BuildDateGroupSpansAsync uses the same value as the exclusive end of the unknown
            // span.
            var validDateCutoff = new DateTime(1900, 1, 1);

            if (string.Equals(groupKey, "date-unknown", StringComparison.Ordinal))
            {
                return query.Where(i => i.DateImageCreated < validDateCutoff);
            }

            // "yyyy-MM" format key
            if (groupKey.Length == 7 && groupKey[4] == '-' &&
                int.TryParse(groupKey.AsSpan(0, 4), out var year) &&
                int.TryParse(groupKey.AsSpan(5, 2), out var month))
            {
                // The parsed month must be 1–12 and the year 1–9999, or the DateTime constructor
                // throws ArgumentOutOfRangeException; a key such as "2024-13" passes the format
                // checks but fails here.
                var monthStart = new DateTime(year, month, 1);
                // The range is half-open: for "2024-03" it runs from 2024-03-01 inclusive to
                // 2024-04-01 exclusive, so images on the last day of the month are kept and
                // nothing from April is.
                var monthEnd = monthStart.AddMonths(1);
                return query
                    .Where(i => i.DateImageCreated >= monthStart)
                    .Where(i => i.DateImageCreated < monthEnd);
            }

            // For unrecognized GroupKey values — return an empty result but log a warning
            _logger.LogWarning("GetImagesForGroupAsync: unrecognized GroupKey format '{GroupKey}'", groupKey);
            // A constant-false predicate keeps the return type an IQueryable while ensuring no
            // rows are returned.
            return query.Where(_ => false);
        }

        /// <summary>
        /// Groups images that have a DatetimeIso value by their stored year and month columns and
        /// counts all images and those with thumbnails in each group. Images without DatetimeIso
        /// get no group here.
        /// </summary>
        private async Task<List<ImageGroup>> GetDateGroupsAsync(
            IQueryable<ImageEntity> query,
            CancellationToken cancellationToken)
        {
            //  ------------------------
            //  datetime_iso is for storage / filtering
            //  ------------------------
            var dbGroupsWithDates = await query
                .Where(i => i.DatetimeIso != null)
                .GroupBy(i => new { i.DateYear, i.DateMonth })
                .Select(g => new
                {
                    Year = g.Key.DateYear,
                    Month = g.Key.DateMonth,
                    Count = g.Count(),
                    ThumbnailCount = g.Count(i => i.HasThumbnail)
                })
                .OrderByDescending(g => g.Year)
                .ThenByDescending(g => g.Month)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Key and display name are both "yyyy-MM" with a zero-padded month, e.g. year 2024,
            // month 3 gives "2024-03", which is the format ApplyGroupKeyFilter parses back.
            return dbGroupsWithDates
                .Select(g => new ImageGroup
                {
                    Key = $"{g.Year}-{g.Month:D2}",
                    DisplayName = $"{g.Year}-{g.Month:D2}",
                    ImageCount = g.Count,
                    ThumbnailCount = g.ThumbnailCount,
                    GroupBy = GroupingMode.Date
                })
                .ToList();
        }

        /// <summary>
        /// Public entry for one page of the flat gallery; offset and take are measured in rows,
        /// where header rows and tile rows each count as one.
        /// </summary>
        public async Task<FlatGalleryPageResult> GetFlatGalleryStreamAsync(
            SearchFilter filter,
            string thumbnailDirectory,
            int offset,
            int take,
            CancellationToken cancellationToken = default)
        {
            LiveGalleryLogger.Instance?.LogTrace($"[SearchService] GetFlatGalleryStreamAsync START. Offset: {offset}, Take: {take}.", nameof(GetFlatGalleryStreamAsync));
            filter ??= SearchFilter.Empty;
            EnforceDateGrouping(filter, nameof(GetFlatGalleryStreamAsync));
            // The thumbnail directory is checked only after the filter has been defaulted and the
            // date grouping enforced.
            ArgumentNullException.ThrowIfNull(thumbnailDirectory);

            var result = await GetFlatGalleryStreamByMonthAsync(filter, thumbnailDirectory, offset, take, cancellationToken).ConfigureAwait(false);
            LiveGalleryLogger.Instance?.LogTrace($"[SearchService] GetFlatGalleryStreamAsync END (Date fast path). Returning {result.Rows.Count} rows.", nameof(GetFlatGalleryStreamAsync));
            return result;
        }

        /// <summary>
        /// Returns the rows in [offset, offset + take) of a virtual list laid out as: header of
        /// group 1, its tiles, header of group 2, its tiles, and so on, together with the total row
        /// count.
        /// </summary>
        private async Task<FlatGalleryPageResult> GetFlatGalleryStreamByMonthAsync(
            SearchFilter filter,
            string thumbnailDirectory,
            int offset,
            int take,
            CancellationToken cancellationToken)
        {
            // The stopwatches below are created only when diagnostics are on; otherwise they stay
            // null and no timings are collected.
            bool enableDiagnostics = _settings?.EnableGalleryLoadDiagnostics == true;
            Stopwatch? totalSw = enableDiagnostics ? Stopwatch.StartNew() : null;
            long spanBuildMs = 0;
            long fanoutTraversalMs = 0;
            long queryMaterializationMs = 0;
            long rowAssemblyMs = 0;
            int queryCallCount = 0;
            int scannedSpanCount = 0;

            using var db = dbContextFactory.CreateDbContext();
            // EntityFramework translates 'IsValidImage' to 'IsValidImage IS NOT 0' (i.e. it includes nulls),
            // so nulls are included here for backward compatibility.
            var baseQuery = db.ImageEntities.AsNoTracking()
                .Where(i => i.IsValidImage != false)
                .Where(i => i.AvailabilityState == ImageAvailabilityState.Available);

            baseQuery = ApplyFilter(baseQuery, filter, db.TaggedEntities.AsNoTracking());

            // Spans depend only on the filter and the cache generation, not on offset or take, so
            // later pages of the same search reuse them.
            string spanCacheKey = GenerateDateGroupSpanCacheKey(filter);
            bool spanCacheHit = _cache.TryGetValue(spanCacheKey, out List<DateGroupSpan>? spans) && spans != null;
            if (!spanCacheHit)
            {
                var spanSw = enableDiagnostics ? Stopwatch.StartNew() : null;
                spans = await GetDateGroupSpansAsync(baseQuery, cancellationToken).ConfigureAwait(false);
                _cache.Set(spanCacheKey, spans, _countCacheOptions);
                if (enableDiagnostics && spanSw != null)
                {
                    spanSw.Stop();
                    spanBuildMs = spanSw.ElapsedMilliseconds;
                }
            }

            // Each span takes one header row plus one row per thumbnail. For spans with 3 and 2
            // thumbnails, the total is (1+3)+(1+2) = 7, and the span after them would start at row
            // 7.
            int totalRowCount = spans!.Sum(span => 1 + span.ThumbnailCount);
            // The total row count is still returned with an empty page, so the caller can learn
            // the list size even when the offset is past the end.
            if (offset >= totalRowCount || take <= 0)
                return new FlatGalleryPageResult(Array.Empty<IGalleryRow>(), totalRowCount);

            // The exclusive end of the window, capped at the list size; offset 5 and take 10 over
            // 7 rows give end 7.
            int end = Math.Min(offset + take, totalRowCount);
            var rows = new List<IGalleryRow>(end);
            var fanoutSw = enableDiagnostics ? Stopwatch.StartNew() : null;
            foreach (var span in spans)
            {
                scannedSpanCount++;
                int spanStart = span.StartIndex;
                // Row indexes of this span's tiles: with StartIndex 4 and 2 thumbnails, the header
                // is at row 4 and the tiles are at rows 5 and 6, so imageBlockEnd is 7.
                int imageBlockStart = spanStart + 1;
                int imageBlockEnd = imageBlockStart + span.ThumbnailCount;
                // Spans entirely before or after the window are skipped without any database
                // query.
                if (imageBlockEnd <= offset || spanStart >= end)
                    continue;

                // The header row is emitted only when its own index falls inside the window; a
                // page that starts mid-group begins with tiles and has no header.
                if (spanStart >= offset && spanStart < end)
                {
                    var rowSw = enableDiagnostics ? Stopwatch.StartNew() : null;
                    var groupRow = new GroupHeaderRow(
                        span.Key,
                        span.DisplayName,
                        span.ImageCount,
                        span.ThumbnailCount);
                    rows.Add(groupRow);
                    if (enableDiagnostics && rowSw != null)
                    {
                        rowSw.Stop();
                        rowAssemblyMs += rowSw.ElapsedMilliseconds;
                    }
                }

                // Maps the window onto tile positions within the span. For offset 2, take 4 (end
                // 6) on a span at 0 with 3 thumbnails, the relative start is max(2,1)-1 = 1 and
                // the exclusive end is min(6,4)-1 = 3, giving 2 tiles (global rows 2 and 3). A
                // following span at 4 then contributes its header and one tile at row 5.
                int imageRelativeStart = Math.Max(offset, imageBlockStart) - imageBlockStart;
                int imageRelativeExclusiveEnd = Math.Min(end, imageBlockEnd) - imageBlockStart;
                int imageTake = imageRelativeExclusiveEnd - imageRelativeStart;
                // imageTake is zero or less when the window reaches only this span's header, e.g.
                // when end equals spanStart + 1.
                if (imageTake <= 0 || span.ThumbnailCount == 0)
                {
                    if (rows.Count >= take)
                        break;
                    continue;
                }

                // One database page query runs per span that overlaps the window, fetching only
                // the tiles inside it.
                var querySw = enableDiagnostics ? Stopwatch.StartNew() : null;
                var imageRows = await GetDateGroupImageRowsAsync(
                        baseQuery,
                        span,
                        thumbnailDirectory,
                        imageRelativeStart,
                        imageTake,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (enableDiagnostics && querySw != null)
                {
                    querySw.Stop();
                    queryMaterializationMs += querySw.ElapsedMilliseconds;
                    queryCallCount++;
                }

                var assembleSw = enableDiagnostics ? Stopwatch.StartNew() : null;
                for (int i = 0; i < imageRows.Count; i++)
                {
                    var dto = imageRows[i];
                    // The global index is the tile's absolute row position in the flat list, used
                    // so that each tile stays tied to its slot across pages.
                    int absoluteGlobalIndex = imageBlockStart + imageRelativeStart + i;
                    rows.Add(new ImageTileRow(dto, absoluteGlobalIndex));
                    // Stops adding once the page holds take rows, even if the query returned more.
                    if (rows.Count >= take)
                        break;
                }

                if (enableDiagnostics && assembleSw != null)
                {
                    assembleSw.Stop();
                    rowAssemblyMs += assembleSw.ElapsedMilliseconds;
                }

                if (rows.Count >= take)
                    break;
            }

            if (enableDiagnostics && fanoutSw != null)
            {
                fanoutSw.Stop();
                fanoutTraversalMs = fanoutSw.ElapsedMilliseconds;
            }

            var pageResult = new FlatGalleryPageResult(rows, totalRowCount);
            if (enableDiagnostics && totalSw != null)
            {
                totalSw.Stop();
                // Orchestration time is the total time minus time spent in the page queries, so it
                // includes span building, header assembly and loop overhead.
                long orchestrationMs = totalSw.ElapsedMilliseconds - queryMaterializationMs;
                    LiveGalleryLogger.Instance?.LogInformation($"[GalleryPerf] FlatRangeBreakdown totalMs={totalSw.ElapsedMilliseconds} offset={offset} take={take} returnedRows={rows.Count} totalRows={totalRowCount} spanBuildMs={spanBuildMs} fanoutTraversalMs={fanoutTraversalMs} queryMaterializationMs={queryMaterializationMs} rowAssemblyMs={rowAssemblyMs} orchestrationMs={orchestrationMs} queryCalls={queryCallCount} scannedSpans={scannedSpanCount} spanCacheHit={spanCacheHit}");
            }

            return pageResult;
        }

        /// <summary>
        /// The key depends only on the cache generation and the filter hash. Two filters with the
        /// same hash share spans, and a new generation forces a rebuild.
        /// </summary>
        private string GenerateDateGroupSpanCacheKey(SearchFilter filter)
        {
            int filterHash = GetFilterHash(filter);
            return $"search_date_group_spans_{_cacheGeneration}_{filterHash}";
        }

        /// <summary>
        /// Builds the row layout: one span per year-month with its starting row index, followed by
        /// one "date-unknown" span when images without DatetimeIso exist. Each span advances the
        /// running start by 1 + ThumbnailCount.
        /// </summary>
        private async Task<List<DateGroupSpan>> BuildDateGroupSpansAsync(
            IQueryable<ImageEntity> baseQuery,
            CancellationToken cancellationToken)
        {
            // Ordering newest month first here fixes the order in which groups appear in the flat
            // list.
            var grouped = await baseQuery
                .Where(i => i.DatetimeIso != null)
                .GroupBy(i => new { i.DateYear, i.DateMonth })
                .Select(g => new
                {
                    Year = g.Key.DateYear,
                    Month = g.Key.DateMonth,
                    ImageCount = g.Count(),
                    ThumbnailCount = g.Count(i => i.HasThumbnail)
                })
                .OrderByDescending(g => g.Year)
                .ThenByDescending(g => g.Month)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // The extra slot in the capacity leaves room for the optional unknown-date span.
            var spans = new List<DateGroupSpan>(grouped.Count + 1);
            int runningStart = 0;
            foreach (var item in grouped)
            {
                // Month bounds come from the grouped year and month, so a stored month outside
                // 1–12 would make the DateTime constructor throw.
                var monthStart = new DateTime(item.Year, item.Month, 1);
                var monthEndExclusive = monthStart.AddMonths(1);
                string key = $"{item.Year}-{item.Month:D2}";
                spans.Add(new DateGroupSpan(
                    runningStart,
                    key,
                    key,
                    item.ImageCount,
                    item.ThumbnailCount,
                    monthStart,
                    monthEndExclusive,
                    isUnknown: false));
                // The running start moves past this span's header and tiles. Images without
                // thumbnails are counted in ImageCount but occupy no rows.
                runningStart += 1 + item.ThumbnailCount;
            }

            var unknownCountQuery = baseQuery.Where(i => i.DatetimeIso == null);
            // Grouping every row under one constant key yields both counts from a single query;
            // FirstOrDefault gives null when no unknown-date images match.
            var unknownCounts = await unknownCountQuery
                .Select(i => i.HasThumbnail)
                .GroupBy(_ => 1)
                .Select(g => new { ImageCount = g.Count(), ThumbnailCount = g.Count(x => x) })
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            // The unknown span is added only when at least one image has no DatetimeIso, and it
            // always comes last in the list.
            if (unknownCounts != null && unknownCounts.ImageCount > 0)
            {
                // The unknown span starts at the running index after all dated spans, and its
                // exclusive end is the same 1900 cutoff used by ApplyGroupKeyFilter.
                spans.Add(new DateGroupSpan(
                    runningStart,
                    Key: "date-unknown",
                    DisplayName: "Date unknown",
                    ImageCount: unknownCounts.ImageCount,
                    ThumbnailCount: unknownCounts.ThumbnailCount,
                    MonthStartUtc: new DateTime(1601, 1, 1),
                    MonthEndUtcExclusive: new DateTime(1900, 1, 1),
                    isUnknown: true));
            }

            return spans;
        }

        /// <summary>
        /// Fetches one page of a span's tile images. Here offset and take are relative to the
        /// span's own tiles, not to the flat row list.
        /// </summary>
        private async Task<IReadOnlyList<ImageSummaryDto>> GetDateGroupImageRowsAsync(
            IQueryable<ImageEntity> baseQuery,
            DateGroupSpan span,
            string thumbnailDirectory,
            int offset,
            int take,
            CancellationToken cancellationToken)
        {
            // Only images with thumbnails are fetched, matching the ThumbnailCount that sized this
            // span's block of rows.
            var query = baseQuery.Where(i => i.HasThumbnail);

            if (span.IsUnknown)
            {
                // Unknown-date tiles are those dated before MonthEndUtcExclusive (1900-01-01), the
                // same cutoff GetDateGroupSpansAsync counts them by, so the tile list matches the
                // span's ThumbnailCount.
                query = query.Where(i => i.DateImageCreated < span.MonthEndUtcExclusive);
            }
            else
            {
                query = query
                    .Where(i => i.DateImageCreated >= span.MonthStartUtc)
                    .Where(i => i.DateImageCreated < span.MonthEndUtcExclusive);
            }

            // Sorting by date and then by Id gives a total order, so consecutive Skip/Take pages
            // neither repeat nor drop images that share a timestamp.
            query = query
                .OrderByDescending(i => i.DateImageCreated)
                .ThenBy(i => i.Id);

            // Skip and Take are applied before the projection, so the database returns only the
            // requested slice.
            var projected = query
                .Skip(offset)
                .Take(take)
                .ProjectToSummaryDto(thumbnailDirectory);
            LogSqlForRowFetch("FlatRange.Date.GroupPage", projected);
            var groupPageSw = Stopwatch.StartNew();
            var result = await projected.ToListAsync(cancellationToken).ConfigureAwait(false);
            groupPageSw.Stop();
            // The timing is always measured but logged only when row-fetch SQL profiling is
            // enabled.
            if (IsSqlProfilingEnabledForRowFetch())
            {
                var message = SearchDiagnosticsPolicy.BuildRowFetchTimingMessage(
                    "FlatRange.Date.GroupPage",
                    result.Count,
                    groupPageSw.ElapsedMilliseconds,
                    offset,
                    take);
                LiveGalleryLogger.Instance?.LogInformation(message);
            }
            return result;
        }
    }
}
