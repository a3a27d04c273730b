/*
 * Reads and updates image rows through Entity Framework Core, and every operation opens its own
 * short-lived context from the factory and disposes it at the end. Read queries either turn off
 * change tracking or eager-load the storage directory, volume, thumbnails, metadata and faces, and
 * single-image results are mapped to ImageModel with the live gallery settings. Availability
 * changes are set-based ExecuteUpdateAsync statements that never load the entity. Path-based
 * lookups and restore split a full path into file name, volume root and volume-relative directory,
 * so they match rows stored in that composite form.
 */
using System.Linq;
using SyreTo.Core.Configuration;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace SyreTo.Core.DataBase;

public partial class DatabaseService : IAsyncDisposable, IDisposable , IImageRepository
{
    #region - Public Members -

    /// <summary>
    /// Gets images matching <paramref name="predicate"/> whose DateRecordCreated is after <paramref name="after"/>,
    /// ordered by DateRecordCreated ascending. Includes thumbnails, storage directory and storage volume.
    /// </summary>
    public async Task<List<ImageEntity>> GetImagesPendingProcessingAfterAsync(
        System.Linq.Expressions.Expression<Func<ImageEntity, bool>> predicate,
        DateTime after,
        CancellationToken cancellationToken)
    {
        using SyreTo_DbContext dbContext = _dbContextFactory.CreateDbContext();
        // The date filter is strictly greater-than, so a row whose DateRecordCreated equals after
        // is left out. Ascending order lets a caller pass the last returned timestamp as the next
        // after.
        return await dbContext.ImageEntities
            .Include(p => p.ThumbnailItems)
            .Include(p => p.StorageDirectory)
            .Include(p => p.StorageDirectory.StorageVolume)
            .AsNoTracking()
            .Where(predicate)
            .Where(i => i.DateRecordCreated > after)
            .OrderBy(x => x.DateRecordCreated)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<ImageModel> GetImageModelByIdAsync(int id)
    {
        using SyreTo_DbContext dbContext = _dbContextFactory.CreateDbContext();
        // Did this to alow for full image model detail retrewal on request for one Image by Id
        var result = await dbContext.ImageEntities
            .Include(p => p.StorageDirectory)
            .ThenInclude(sd => sd.StorageVolume)
            .Include(p => p.ThumbnailItems)
            .Include(p => p.MetadataItems)
            .Include(p => p.Faces)
            .AsSplitQuery()
            .FirstOrDefaultAsync(p => p.Id == id);

        // Returns null when no image has the id; otherwise the eager-loaded graph is converted
        // using _liveGallerySettings.
        return result?.ToImageModel(_liveGallerySettings);
    }
    [Obsolete("Use ISearchService.GetAdjacentImagesAsync which respects the active filter and sort order. This method will be removed after navigation migration is complete.")]
    public async Task<ImageModel> GetNextImageModelAsync(int id)
    {
        using SyreTo_DbContext context = _dbContextFactory.CreateDbContext();

        // Ordering by Id and taking the first row with a larger Id gives the nearest higher id, so
        // gaps are skipped: with ids 3, 7 and 9, id 3 yields 7, and id 9 yields null.
        var result = await context.ImageEntities
            .Include(p => p.StorageDirectory)
            .ThenInclude(sd => sd.StorageVolume)
            .Include(p => p.ThumbnailItems)
            .Include(p => p.MetadataItems)
            .Include(p => p.Faces)
            .AsSplitQuery()
            .OrderBy(image => image.Id)
            .FirstOrDefaultAsync(image => image.Id > id)
            ;

        return result?.ToImageModel(_liveGallerySettings);
    }
    [Obsolete("Use ISearchService.GetAdjacentImagesAsync which respects the active filter and sort order. This method will be removed after navigation migration is complete.")]
    public async Task<ImageModel> GetPreviousImageModelAsync(int id)
    {
        using SyreTo_DbContext context = _dbContextFactory.CreateDbContext();
        // This mirrors the next-image query with descending order, so with ids 3, 7 and 9, id 9
        // yields 7, and id 3 yields null.
        var result = await context.ImageEntities
            .Include(p => p.StorageDirectory)
            .ThenInclude(sd => sd.StorageVolume)
            .Include(p => p.ThumbnailItems)
            .Include(p => p.MetadataItems)
            .Include(p => p.Faces)
            .AsSplitQuery()
            .OrderByDescending(image => image.Id)
            .FirstOrDefaultAsync(image => image.Id < id);

        return result?.ToImageModel(_liveGallerySettings);

    }

    /// <summary>
    /// Only rows whose IsValidImage equals true are counted, and the filter runs as a database
    /// COUNT.
    /// </summary>
    public async Task<int> GetAllValidImagesCountAsync(CancellationToken cancellationToken)
    {
        using SyreTo_DbContext db = _dbContextFactory.CreateDbContext();
        return await db.ImageEntities
            .AsNoTracking()
            .CountAsync(i => i.IsValidImage == true, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the total count of images in the database, regardless of validity.
    /// </summary>
    public async Task<int> GetAllImagesCountAsync(CancellationToken cancellationToken)
    {
        using SyreTo_DbContext db = _dbContextFactory.CreateDbContext();
        // Counts every row, including rows marked deleted or missing.
        return await db.ImageEntities.AsNoTracking().CountAsync(cancellationToken).ConfigureAwait(false);
    }

    [Obsolete("Use GetAllImagesCountAsync instead")]
    public int GetImageCount()
    {
        using SyreTo_DbContext db = _dbContextFactory.CreateDbContext();
        // Runs synchronously and blocks the calling thread until the count returns.
        return db.ImageEntities.AsNoTracking().Count();
    }

    public List<string> GetAllImageFileNames()
    {
        using SyreTo_DbContext db = _dbContextFactory.CreateDbContext();
        // Only the FileName column is fetched, and the collection expression materializes it into
        // a List; the same name stored in different directories appears once per row.
        return [.. db.ImageEntities
            .AsNoTracking()
            .Select(p => p.FileName)];
    }

    /// <summary>
    /// Matches on DirectoryName alone, without the volume, loads no related data, and returns null
    /// when nothing matches.
    /// </summary>
    public StorageDirectory GetExistingImagesPerDirectory(string directory)
    {
        using SyreTo_DbContext db = _dbContextFactory.CreateDbContext();

        StorageDirectory? result = db.StorageDirectories
                                          .FirstOrDefault(p => p.DirectoryName == directory);

        return result;
    }

    public async Task MarkImageDeletedAsync(int imageId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // A single UPDATE runs in the database without loading or tracking the row; an unknown
        // imageId changes nothing and raises no error. DateUnavailable is recorded in UTC.
        await db.ImageEntities
            .Where(e => e.Id == imageId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.AvailabilityState, ImageAvailabilityState.Deleted)
                .SetProperty(e => e.DateUnavailable, DateTime.UtcNow), cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task MarkImageMissingAsync(int imageId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Works the same way as MarkImageDeletedAsync but sets the Missing state.
        await db.ImageEntities
            .Where(e => e.Id == imageId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.AvailabilityState, ImageAvailabilityState.Missing)
                .SetProperty(e => e.DateUnavailable, DateTime.UtcNow), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Restores a previously removed or missing image back to the <see cref="ImageAvailabilityState.Available"/> state,
    /// updating its path in the database to reflect <paramref name="newFullPath"/>.
    /// </summary>
    public async Task RestoreImageAsync(int imageId, string newFullPath, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace paths throw before any database work is done.
        ArgumentException.ThrowIfNullOrWhiteSpace(newFullPath);

        // For example, D:\Photos\2020\a.jpg gives file name a.jpg, directory D:\Photos\2020 and
        // root D:\.
        string newFileName = Path.GetFileName(newFullPath);
        // StorageDirectory.DirectoryName is relative to the volume root.
        // We use the path root to identify the volume and extract the relative portion.
        string newDirectory = Path.GetDirectoryName(newFullPath) ?? string.Empty;
        string volumeRoot = Path.GetPathRoot(newFullPath) ?? string.Empty;

        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var volume = await db.StorageVolumes
            .FirstOrDefaultAsync(v => v.VolumeName == volumeRoot, cancellationToken).ConfigureAwait(false);

        // When the path's root is not a known VolumeName, the method returns without changes and
        // the image keeps its current state.
        if (volume is null)
            return;

        // Slicing drops the root prefix, so D:\Photos\2020 with the three-character root D:\
        // becomes Photos\2020. A directory no longer than the root, such as D:\ itself, is kept
        // whole.
        string relativeDirectory = newDirectory.Length > volumeRoot.Length
            ? newDirectory[volumeRoot.Length..]
            : newDirectory;

        // Find or create the StorageDirectory row so StorageDirectoryId is populated.
        var dir = await db.StorageDirectories
            .FirstOrDefaultAsync(d => d.StorageVolumeId == volume.Id && d.DirectoryName == relativeDirectory,
                cancellationToken).ConfigureAwait(false);

        if (dir is null)
        {
            dir = new StorageDirectory { DirectoryName = relativeDirectory, StorageVolumeId = volume.Id };
            db.StorageDirectories.Add(dir);
            // Saving here gives the new row its Id before the image update below references
            // dir.Id.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        // A single statement marks the image available, clears DateUnavailable and repoints it at
        // the found or created directory and the new file name.
        await db.ImageEntities.Where(e => e.Id == imageId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.AvailabilityState, ImageAvailabilityState.Available)
                .SetProperty(e => e.DateUnavailable, (DateTime?)null)
                .SetProperty(e => e.StorageDirectoryId, dir.Id)
                .SetProperty(e => e.FileName, newFileName),
                cancellationToken)
            .ConfigureAwait(false);
    }
    /// <summary>
    /// Returns the database image ID for the given full path, or <c>null</c> when no matching row exists.
    /// Reconstructs <c>FileName</c>, <c>DirectoryName</c> (relative), and <c>VolumeName</c> from the path
    /// to match the composite storage schema stored by <see cref="AddImageAsync"/>.
    /// </summary>
    public async Task<int?> GetImageIdByPathAsync(string fullPath, CancellationToken cancellationToken = default)
    {
        // Blank input yields null instead of throwing, unlike RestoreImageAsync.
        if (string.IsNullOrWhiteSpace(fullPath))
            return null;

        string fileName = Path.GetFileName(fullPath);
        string fullDirectory = Path.GetDirectoryName(fullPath) ?? string.Empty;
        string volumeRoot = Path.GetPathRoot(fullPath) ?? string.Empty;
        // This uses the same root-stripping rule as RestoreImageAsync, so paths restored there are
        // found here.
        string relativeDir = fullDirectory.Length > volumeRoot.Length
            ? fullDirectory[volumeRoot.Length..]
            : fullDirectory;

        using SyreTo_DbContext db = _dbContextFactory.CreateDbContext();
        // The navigation conditions become joins to the directory and volume tables. Projecting to
        // int? makes FirstOrDefaultAsync return null, not 0, when no row matches.
        return await db.ImageEntities
            .AsNoTracking()
            .Where(e => e.FileName == fileName
                     && e.StorageDirectory.DirectoryName == relativeDir
                     && e.StorageDirectory.StorageVolume.VolumeName == volumeRoot)
            .Select(e => (int?)e.Id)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyDictionary<string, int>> GetImageIdsByPathsAsync(
        IReadOnlyCollection<string> fullPaths,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fullPaths);

        // An empty input returns an empty dictionary without querying.
        if (fullPaths.Count == 0)
            return new Dictionary<string, int>();

        // Keys compare case-insensitively, so two inputs that differ only in case share one entry,
        // and the later one's id overwrites the earlier.
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (string fullPath in fullPaths)
        {
            // Each path is looked up one after another, with its own context and query. Paths with
            // no matching row are left out of the result.
            int? id = await GetImageIdByPathAsync(fullPath, cancellationToken).ConfigureAwait(false);
            if (id.HasValue)
                result[fullPath] = id.Value;
        }

        return result;
    }

    #endregion
}
