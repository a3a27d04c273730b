/*
 * Works out the gallery's date-grouped layout, in which each month gets one header row followed by
 * one row per thumbnail and images dated before 1900 come last under a single undated header.
 * GetDateGroupSpansAsync and GetDateGroupCountFastAsync run the same year/month aggregate in the
 * database and pass the buckets to BuildDateGroupSpansFromAggregates. Both share one per-filter
 * cache entry of spans, so whichever runs first fills it for the other. GetAdjacentImagesAsync
 * loads the filter's full ordered id list and then fetches full entities only for the requested
 * window. A diagnostics helper logs a query's SQL and, optionally, SQLite's plan.
 */
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Models.Gallery;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SyreTo.Core.Services.Search
{
    /// <summary>
    /// Core search/data retrieval service for PhotoGallery.
    /// </summary>
    public partial class SearchService : ISearchService
    {
        private sealed partial record DateGroupSpan(
            int StartIndex,
            string Key,
            string DisplayName,
            int ImageCount,
            int ThumbnailCount,
            DateTime MonthStartUtc,
            DateTime MonthEndUtcExclusive,
            bool isUnknown)
        {
            /// <summary>
            /// Exposes the lowercase positional flag under the PascalCase name that
            /// GetGallerySnapshotAsync reads.
            /// </summary>
            public bool IsUnknown => isUnknown;
        }

        /// <summary>One year/month bucket of the aggregate query; every date before 1900 shares the invalid bucket.</summary>
        private sealed record DateGroupAggregate(bool IsValidDate, int Year, int Month, int ImageCount, int ThumbnailCount);

        /// <summary>
        /// Options for cached span lists: they expire after CacheDurationMinutes and each entry
        /// counts ListOverheadBytes against the cache's size budget.
        /// </summary>
        private static readonly MemoryCacheEntryOptions _countCacheOptions = new MemoryCacheEntryOptions()
            .SetAbsoluteExpiration(TimeSpan.FromMinutes(CacheDurationMinutes))
            .SetSize(ListOverheadBytes);

        /// <summary>
        /// Same expiry as the count options, but each entry is charged DetailCacheSize.
        /// </summary>
        private static readonly MemoryCacheEntryOptions _detailCacheOptions = new MemoryCacheEntryOptions()
            .SetAbsoluteExpiration(TimeSpan.FromMinutes(CacheDurationMinutes))
            .SetSize(DetailCacheSize);

        /// <summary>
        /// Orders the buckets newest month first, puts the undated bucket last, and gives each span
        /// the flat row index of its header (one header plus one row per thumbnail before it).
        /// </summary>
        private static List<DateGroupSpan> BuildDateGroupSpansFromAggregates(List<DateGroupAggregate> aggregates)
        {
            var spans = new List<DateGroupSpan>(aggregates.Count);
            // Flat row index at which the next header goes; it grows by one header plus that
            // month's thumbnail rows.
            int runningStart = 0;
            // Newest month first, for example 2024-03, then 2024-01, then 2023-12; the undated
            // bucket is left out here and appended after the loop.
            foreach (var item in aggregates.Where(a => a.IsValidDate).OrderByDescending(a => a.Year).ThenByDescending(a => a.Month))
            {
                // The month's range runs from the first of the month up to the first of the next
                // month, exclusive; the key pads the month, so March 2024 becomes "2024-03".
                var monthStart = new DateTime(item.Year, item.Month, 1);
                spans.Add(new DateGroupSpan(
                    runningStart,
                    $"{item.Year}-{item.Month:D2}",
                    DateGroupMetadata.ForYearMonth(item.Year, item.Month, item.ImageCount, item.ThumbnailCount).DisplayName,
                    item.ImageCount,
                    item.ThumbnailCount,
                    monthStart,
                    monthStart.AddMonths(1),
                    isUnknown: false));
                // Only thumbnails take rows, so ImageCount has no effect here: a month at index 0
                // with 40 thumbnails puts the next header at 41.
                runningStart += 1 + item.ThumbnailCount;
            }

            // The aggregate query folds every pre-1900 date into one invalid bucket, but the sums
            // below would merge any number of them.
            var unknown = aggregates.Where(a => !a.IsValidDate).ToList();
            // The undated header is added only when it holds at least one image.
            if (unknown.Sum(a => a.ImageCount) > 0)
            {
                // The undated range ends at the same 1900 cutoff the aggregate query uses to tell
                // valid dates from invalid ones.
                spans.Add(new DateGroupSpan(
                    runningStart,
                    Key: "date-unknown",
                    DisplayName: "Date unknown",
                    ImageCount: unknown.Sum(a => a.ImageCount),
                    ThumbnailCount: unknown.Sum(a => a.ThumbnailCount),
                    MonthStartUtc: new DateTime(1601, 1, 1),
                    MonthEndUtcExclusive: new DateTime(1900, 1, 1),
                    isUnknown: true));
            }

            return spans;
        }

        /// <summary>
        /// Writes the SQL of a query to the log and, when verbose, SQLite's plan for it.
        /// </summary>
        private static async Task LogSqlAndPlanDiagnosticsAsync(
            string operationName,
            IQueryable query,
            SyreTo.Core.Models.SyreTo_DbContext db,
            bool includePlan,
            CancellationToken cancellationToken)
        {
            // Only InvalidOperationException and DbException are logged as warnings; cancellation
            // and any other exception still reach the caller.
            try
            {
                var sql = query.ToQueryString();
                LiveGalleryLogger.Instance?.LogInformation($"[SearchService] SQL {operationName}:{Environment.NewLine}{sql}");
                if (!includePlan)
                    return;

                // The command reuses the context's own connection, so the connection is opened
                // first if the context has not opened it yet.
                var connection = db.Database.GetDbConnection();
                if (connection.State != System.Data.ConnectionState.Open)
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                await using var command = connection.CreateCommand();
                // ToQueryString prefixes parameter declarations; only the statement itself is explained.
                command.CommandText = "EXPLAIN QUERY PLAN " + string.Join(Environment.NewLine,
                    sql.Split('\n').Where(line => !line.TrimStart().StartsWith(".param", StringComparison.Ordinal)));
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                var plan = new System.Text.StringBuilder();
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    plan.AppendLine(reader.GetValue(reader.FieldCount - 1)?.ToString());
                LiveGalleryLogger.Instance?.LogInformation($"[SearchService] Plan {operationName}:{Environment.NewLine}{plan}");
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Data.Common.DbException)
            {
                LiveGalleryLogger.Instance?.LogWarning($"[SearchService] SQL diagnostics failed for {operationName}: {ex.Message}");
            }
        }

        #region Gallery snapshot and neighbours

        /// <summary>
        /// The gallery's group headers (one per month, undated last) with their flat row positions
        /// and totals, without loading any image rows.
        /// </summary>
        public async Task<GallerySnapshotDescriptor> GetGallerySnapshotAsync(
            SearchFilter filter,
            CancellationToken cancellationToken = default)
        {
            // A null filter is treated as the empty filter, so the cache key and the snapshot id
            // are still built.
            filter ??= SearchFilter.Empty;
            EnforceDateGrouping(filter, nameof(GetGallerySnapshotAsync));

            // The context is disposed when the method returns, after the span query (if any) has
            // finished.
            using var db = dbContextFactory.CreateDbContext();
            // Same base query as the flat stream, so the snapshot's row indexes match its pages.
            var baseQuery = db.ImageEntities.AsNoTracking()
                .Where(i => i.IsValidImage != false)
                .Where(i => i.AvailabilityState == ImageAvailabilityState.Available);
            baseQuery = ApplyFilter(baseQuery, filter, db.TaggedEntities.AsNoTracking());

            string spanCacheKey = GenerateDateGroupSpanCacheKey(filter);
            // A cache hit skips the database entirely; a miss or a cached null runs the aggregate
            // and stores the spans under the per-filter key.
            if (!_cache.TryGetValue(spanCacheKey, out List<DateGroupSpan>? spans) || spans == null)
            {
                spans = await GetDateGroupSpansAsync(baseQuery, cancellationToken).ConfigureAwait(false);
                _cache.Set(spanCacheKey, spans, _countCacheOptions);
            }

            // Copies each span field-for-field into the public group type, keeping the order
            // newest month first with undated last.
            var groups = spans
                .Select(span => new GallerySnapshotGroup(
                    span.Key,
                    span.DisplayName,
                    span.ImageCount,
                    span.ThumbnailCount,
                    span.StartIndex,
                    span.MonthStartUtc,
                    span.MonthEndUtcExclusive,
                    span.IsUnknown))
                .ToList();

            // The id pairs the cache generation with a filter hash that ignores pagination, so
            // pages of one filter share an id within a generation. The last argument counts
            // headers plus thumbnails: months with 40 and 10 thumbnails give 52 rows.
            return new GallerySnapshotDescriptor(
                $"{_cacheGeneration}-{GetFilterHash(filter, includePagination: false)}",
                DateTime.UtcNow,
                groups,
                spans.Sum(span => span.ImageCount),
                spans.Sum(span => 1 + span.ThumbnailCount));
        }

        /// <summary>
        /// The images around <paramref name="imageId"/> in the filter's order: Before ends with the
        /// nearest neighbour, After starts with it. An id outside the filter gives an empty result.
        /// </summary>
        public async Task<AdjacentImagesResult> GetAdjacentImagesAsync(
            int imageId,
            SearchFilter filter,
            int beforeCount,
            int afterCount,
            CancellationToken cancellationToken = default)
        {
            filter ??= SearchFilter.Empty;
            // Negative counts are clamped to zero, which yields an empty side rather than an
            // exception from GetRange.
            beforeCount = Math.Max(0, beforeCount);
            afterCount = Math.Max(0, afterCount);

            using var db = dbContextFactory.CreateDbContext();
            var query = db.ImageEntities.AsNoTracking()
                .Where(i => i.IsValidImage != false)
                .Where(i => i.AvailabilityState == ImageAvailabilityState.Available);
            query = ApplySorting(ApplyFilter(query, filter, db.TaggedEntities.AsNoTracking()), filter);

            // All matching ids are loaded in sort order, and IndexOf searches them linearly; an id
            // the filter excludes returns the empty result.
            var orderedIds = await query.Select(i => i.Id).ToListAsync(cancellationToken).ConfigureAwait(false);
            int index = orderedIds.IndexOf(imageId);
            if (index < 0)
                return AdjacentImagesResult.Empty;

            // Example: with index 2 and beforeCount 5, start becomes 0, so Before holds the two
            // ids at positions 0 and 1 and IsAtStart is true.
            int start = Math.Max(0, index - beforeCount);
            var beforeIds = orderedIds.GetRange(start, index - start);
            var afterIds = orderedIds.Skip(index + 1).Take(afterCount).ToList();
            var wanted = beforeIds.Concat(afterIds).ToList();

            // One batched IN query fetches just the window's entities, and split queries load
            // their related rows separately.
            var entities = await db.ImageEntities.AsNoTracking()
                .Where(i => wanted.Contains(i.Id))
                .Include(i => i.StorageDirectory)
                    .ThenInclude(d => d!.StorageVolume)
                .Include(i => i.ThumbnailItems)
                .Include(i => i.MetadataItems)
                .Include(i => i.Faces)
                .AsSplitQuery()
                .ToDictionaryAsync(i => i.Id, cancellationToken)
                .ConfigureAwait(false);

            // Results follow the id order, not the database order; an id whose entity is missing
            // from the second query is dropped instead of throwing.
            List<ImageModel> ToModels(IEnumerable<int> ids) =>
                ids.Where(entities.ContainsKey).Select(id => entities[id].ToImageModel(_settings!)).ToList();

            return new AdjacentImagesResult
            {
                Before = ToModels(beforeIds),
                After = ToModels(afterIds),
                IsAtStart = start == 0,
                IsAtEnd = index + afterCount >= orderedIds.Count - 1
            };
        }

        #endregion

        #region Single-Query Data Search
        /// <summary>
        /// Runs the year/month aggregate in the database and turns its buckets into ordered spans
        /// with flat row indexes.
        /// </summary>
        private async Task<List<DateGroupSpan>> GetDateGroupSpansAsync(
            IQueryable<ImageEntity> baseQuery,
            CancellationToken cancellationToken)
        {
            var validDateCutoff = new DateTime(1900, 1, 1);
            // Both counts are computed per bucket in SQL; an image dated 1850-06-01 gets key
            // (false, 0, 0) and shares that bucket with every other pre-1900 image.
            var dateGroups = await baseQuery
                .GroupBy(i => new
                {
                    IsValidDate = i.DateImageCreated >= validDateCutoff,
                    Year = i.DateImageCreated >= validDateCutoff
                        ? i.DateImageCreated.Year
                        : 0,
                    Month = i.DateImageCreated >= validDateCutoff
                        ? i.DateImageCreated.Month
                        : 0
                })
                .Select(g => new DateGroupAggregate(
                    g.Key.IsValidDate,
                    g.Key.Year,
                    g.Key.Month,
                    g.Count(),
                    g.Count(i => i.HasThumbnail)))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            return BuildDateGroupSpansFromAggregates(dateGroups);
        }
        #endregion

        #region Disk Group Count

        /// <summary>
        /// Counts flat rows (headers plus thumbnails) with one aggregate query and caches the spans
        /// built from it under the filter's span key as a side effect.
        /// </summary>
        private async Task<FlatRowCountResult> GetDateGroupCountFastAsync(
            IQueryable<ImageEntity> query,
            SyreTo.Core.Models.SyreTo_DbContext db,
            bool enableVerboseDiagnostics,
            bool enableDetailedDiagnostics,
            SyreTo.Core.Models.SearchFilter filter,
            CancellationToken cancellationToken)
        {
            var validDateCutoff = new DateTime(1900, 1, 1);

            if (enableDetailedDiagnostics)
            {
                // The SQL and plan logged are for the incoming query before grouping; the plan is
                // included only when verbose diagnostics are on.
                await LogSqlAndPlanDiagnosticsAsync(
                    "FlatRowCountFast.Date.GroupAggregate",
                    query,
                    db,
                    enableVerboseDiagnostics,
                    cancellationToken).ConfigureAwait(false);
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Same grouping as GetDateGroupSpansAsync, so the spans cached here match the ones
            // GetGallerySnapshotAsync would build itself.
            var dateGroups = await query
                .GroupBy(i => new
                {
                    IsValid = i.DateImageCreated >= validDateCutoff,
                    Year = i.DateImageCreated >= validDateCutoff
                        ? i.DateImageCreated.Year
                        : 0,
                    Month = i.DateImageCreated >= validDateCutoff
                        ? i.DateImageCreated.Month
                        : 0
                })
                .Select(g => new DateGroupAggregate(
                    g.Key.IsValid,
                    g.Key.Year,
                    g.Key.Month,
                    g.Count(),
                    g.Count(i => i.HasThumbnail)))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            sw.Stop();

            var spans = BuildDateGroupSpansFromAggregates(dateGroups);

            var cacheKey = GenerateDateGroupSpanCacheKey(filter);
            // The cache entry is overwritten unconditionally, which refreshes any spans a snapshot
            // stored earlier for this filter.
            _cache.Set(cacheKey, spans, _countCacheOptions);

            var groupCount = spans.Count;
            // Summing the raw buckets gives the same total as summing the spans, because the
            // undated span adds up every invalid bucket.
            var thumbs = dateGroups.Sum(c => c.ThumbnailCount);
            // Example: months with 40 and 10 thumbnails plus an undated bucket with 3 give 3
            // headers and 53 thumbnails, so 56 rows.
            var flat = groupCount + thumbs;

            if (enableDetailedDiagnostics)
            {
                LiveGalleryLogger.Instance?.LogInformation(
                    $"[SearchService] FlatRowCountFast.Date timing: aggregate={sw.ElapsedMilliseconds}ms, groups={groupCount}, thumbnails={thumbs}",
                    nameof(GetDateGroupCountFastAsync));
            }

            return new FlatRowCountResult(flat, thumbs);
        }

        #endregion
    }
}
