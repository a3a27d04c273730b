using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.Cache;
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
        private sealed partial record DateGroupSpan
        {
        }

        #region Single-Query Data Search
        /// <summary>
        /// Groups the filtered images by year and month in a single query, with every image dated
        /// before 1900 falling into one shared group keyed 0/0, then turns the aggregates into
        /// spans.
        /// </summary>
        private async Task<List<DateGroupSpan>> GetDateGroupSpansAsync(
            IQueryable<ImageEntity> baseQuery,
            CancellationToken cancellationToken)
        {
            // Dates earlier than this cutoff are treated as unusable and sent to the "unknown"
            // group instead of a month.
            var validDateCutoff = new DateTime(1900, 1, 1);
            // Year and Month are forced to 0 for invalid dates so that all of them collapse into
            // one key rather than one group per bogus month.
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
        /// Builds the date spans, caches them under the filter's key, and returns the flat row
        /// count: one header row per span plus one row per thumbnail.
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
                // Logging the SQL and plan happens before the stopwatch starts, so the timing
                // covers only the aggregate query.
                await LogSqlAndPlanDiagnosticsAsync(
                    "FlatRowCountFast.Date.GroupAggregate",
                    query,
                    db,
                    enableVerboseDiagnostics,
                    cancellationToken).ConfigureAwait(false);
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();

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
            // Caching the spans here lets a later span lookup for the same filter skip its own
            // grouping query.
            _cache.Set(cacheKey, spans, _countCacheOptions);

            var groupCount = spans.Count;
            var thumbs = dateGroups.Sum(c => c.ThumbnailCount);
            // Example: 3 spans with 10, 5 and 0 thumbnails give 3 + 15 = 18 flat rows.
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
