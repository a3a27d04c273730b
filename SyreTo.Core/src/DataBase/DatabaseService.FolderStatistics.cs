using Microsoft.EntityFrameworkCore;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Models;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime;

namespace SyreTo.Core.DataBase;

/// <summary>
/// Provides database access and operations for managing media files, image entities, metadata, and processing
/// statistics within the SyreTo database.
/// </summary>
/// <remarks>DatabaseService acts as the primary interface for retrieving, inserting, updating, and managing media
/// files, source directories, image entities, and associated processing results. All methods are thread-safe and
/// designed for asynchronous operations. This service is suitable for applications that require efficient
/// querying and manipulation of image and directory metadata in a local database context.</remarks>
public partial class DatabaseService : IAsyncDisposable, IDisposable, IImageRepository
{

    /// <summary>
    /// Returns one row per folder and analysis step, counting only successful results; a step with
    /// no successes in a folder gets no row.
    /// </summary>
    public async Task<List<FolderServiceStatistics>> GetFolderStatisticsAsync(CancellationToken cancellationToken = default)
    {
        await using SyreTo_DbContext context = _dbContextFactory.CreateDbContext();

        // Keyed by folder path, so ToDictionaryAsync throws if two source directories share the
        // same Path value.
        Dictionary<string, int> folderTotals = await context.ImageEntities
            .AsNoTracking()
            .Include(i => i.MediaSourceDirectoryEntity)
            .GroupBy(i => i.MediaSourceDirectoryEntity.Path)
            .Select(g => new
            {
                FolderPath = g.Key,
                TotalImages = g.Count()
            })
            .ToDictionaryAsync(x => x.FolderPath, x => x.TotalImages, cancellationToken)
            .ConfigureAwait(false);

        // The Include calls only shape loaded entities; because the query ends in a projection,
        // they do not change the SQL grouping.
        List<FolderServiceStatistics> stats = await context.ImageProcessingServiceResults
            .AsNoTracking()
            .Include(r => r.ImageProcessingService)
            .Include(r => r.ImageEntity)
            .ThenInclude(i => i.MediaSourceDirectoryEntity)
            .Where(r => r.Success && r.ImageEntity.MediaSourceDirectoryEntity != null)
            .GroupBy(r => new
            {
                FolderPath = r.ImageEntity.MediaSourceDirectoryEntity.Path,
                r.ImageProcessingService.ServiceName
            })
            .Select(g => new FolderServiceStatistics
            {
                FolderPath = g.Key.FolderPath,
                ServiceName = g.Key.ServiceName,
                ProcessedCount = g.Count(),
                TotalImagesInFolder = 0        // placeholder — overwritten below
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // In-memory join - zero additional queries
        foreach (FolderServiceStatistics? stat in stats)
        {
            // A folder missing from the totals leaves TotalImagesInFolder at zero, so callers
            // dividing by it must handle zero.
            if (folderTotals.TryGetValue(stat.FolderPath, out int total))
                stat.TotalImagesInFolder = total;
        }

        return stats;
    }

    /// <summary>
    /// Totals across all folders; counts only successful results, so a step with none is absent
    /// rather than zero.
    /// </summary>
    public async Task<Dictionary<string, int>> GetProcessingServiceTotalsAsync(
    CancellationToken cancellationToken = default)
    {
        await using SyreTo_DbContext context = _dbContextFactory.CreateDbContext();

        var results = await context.ImageProcessingServiceResults
            .AsNoTracking()
            .Where(r => r.Success)
            .GroupBy(r => r.ImageProcessingService.ServiceName)
            .Select(g => new
            {
                ServiceName = g.Key,
                Count = g.Count()
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Two steps sharing one ServiceName would already be merged by the grouping, so this
        // conversion cannot hit a duplicate key.
        return results.ToDictionary(x => x.ServiceName, x => x.Count);
    }


}
