/*
 * Turns batches of discovered files into stored image records and deletes image records by file
 * path, as part of the database service. AddFilesFromFolderAsync runs three dependent stages under
 * the write semaphore and one context: it resolves or inserts storage volumes, then the
 * directories that point at them, then the images that point at those directories. It saves after
 * each stage so the next stage can use the generated IDs. Lookups keyed by directory path and by
 * volume-plus-relative-path carry each group of files from stage to stage, all compared
 * case-insensitively. Images are saved in batches of BatchSize, and deletion removes rows in
 * chunks of the same size.
 */
using System.Data;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using SyreTo.Core.Configuration;
using SyreTo.Core.Helpers;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace SyreTo.Core.DataBase;

public partial class DatabaseService : IAsyncDisposable, IDisposable, IImageRepository
{
    #region NEW FOLDER ADD

    public async Task<List<ImageEntity>> AddFilesFromFolderAsync(IEnumerable<FileDiscoveredResult> discoveredFiles, CancellationToken cancellationToken = default)
    {
        // The input is enumerated once here; every later stage works on this list, so a lazy
        // source is never re-run.
        var files = discoveredFiles.ToList();
        var insertedImages = new List<ImageEntity>();
        // Returning before the lock is taken means an empty call never waits on other writers and
        // never opens a context.
        if (files.Count == 0) return insertedImages;

        // Held until the method returns, so all three stages run while other users of
        // WriteSemaphore wait, and none of them can insert the same volume or directory in
        // between.
        await using var writeLock = await AsyncSemaphoreLock.WaitAsync(WriteSemaphore, cancellationToken);
        using var _dbContext = _dbContextFactory.CreateDbContext();

        // 1. Group the discovered files by their parent directory
        var groups = files
           .GroupBy(f => Path.GetDirectoryName(f.FilePath) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
           .ToList();

        // BATCH RESOLVE VOLUMES
        var allVolumeNames = groups
           .Select(g => DirectoryHelper.GetVolumeName(g.Key))
           .Distinct(StringComparer.OrdinalIgnoreCase)
           .ToList();
        // Fetches only the volumes whose names occur in this batch; any name not returned gets a
        // new volume below.
        var existingVolumes = await _dbContext.StorageVolumes
           .Where(p => allVolumeNames.Contains(p.VolumeName))
           .ToListAsync(cancellationToken);

        var volumeLookup = new Dictionary<string, StorageVolume>(StringComparer.OrdinalIgnoreCase);
        var volumesToInsert = new List<StorageVolume>();

        foreach (var volumeName in allVolumeNames)
        {
            // Groups whose path yields an empty volume name get no volume here and are skipped
            // again in the directory stage, so their files are never inserted.
            if (string.IsNullOrEmpty(volumeName)) continue;

            var existingVol = existingVolumes.FirstOrDefault(p => p.VolumeName == volumeName);
            if (existingVol != null)
            {
                volumeLookup[volumeName] = existingVol;
            }
            else
            {
                var vol = GetOrCreateVolume(volumeName);
                volumesToInsert.Add(vol);
                volumeLookup[volumeName] = vol; // temporarily cache it
            }
        }

        if (volumesToInsert.Count > 0)
        {
            await _dbContext.StorageVolumes.AddRangeAsync(volumesToInsert, cancellationToken);
            // Saved before any directory is built, so new directories point at volumes this
            // context already holds and the volumes are not added a second time.
            await _dbContext.SaveChangesAsync(cancellationToken); // Get IDs for new volumes

            // Update lookup with actual tracked IDs
            foreach (var v in volumesToInsert)
                volumeLookup[v.VolumeName] = v;
        }

        // BATCH RESOLVE DIRECTORIES
        var directoryKeyByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keyed by the volume name combined with the relative directory, e.g. volume "V" and
        // directory "Photos" give "V\Photos" on Windows; existing rows are matched on the same
        // key.
        var candidateDirectories = new Dictionary<string, StorageDirectory>(StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            // Validate the StorageVolume exists
            var volumeName = DirectoryHelper.GetVolumeName(group.Key);
            if (string.IsNullOrEmpty(volumeName) ||
                !volumeLookup.TryGetValue(volumeName, out var actualVolume))
            {
                continue; // Skip orphan paths lacking volumes
            }

            // Link to existing, DO NOT replace the StorageVolume with new instances
            var directory = new StorageDirectory
            {
                DirectoryName = DriveHelp.GetRelative(group.Key),
                StorageVolume = actualVolume
            };
            var directoryKey = Path.Combine(actualVolume.VolumeName, directory.DirectoryName);
            directoryKeyByPath[group.Key] = directoryKey;
            // If two groups produce the same key, the first StorageDirectory is kept and both
            // paths resolve to it through directoryKeyByPath.
            candidateDirectories.TryAdd(directoryKey, directory);
        }

        // The query below cannot filter on the combined key, so it loads every directory on the
        // batch's volumes and narrows them in memory to these keys.
        var allDirectoryKeys = candidateDirectories.Keys.ToList();
        // AsNoTracking is enough because only IDs are read, but the Include is required: the
        // directory keys below are built from StorageVolume.VolumeName.
        var existingDirectories = await _dbContext.StorageDirectories
           .Include(x => x.StorageVolume)
           .AsNoTracking() // optimization if we just need the IDs
           .Where(x => x.StorageVolume != null && allVolumeNames.Contains(x.StorageVolume.VolumeName))
           .ToListAsync(cancellationToken);

        // Existing rows are not tracked, but only their Id is read later, and inserted directories
        // replace their own entries after saving.
        var existingDirectoryLookup = existingDirectories
           .Select(p => new
            {
                Directory = p,
                Key = p.StorageVolume != null
                    ? Path.Combine(p.StorageVolume.VolumeName, p.DirectoryName)
                    : p.DirectoryName
            })
           .Where(x => allDirectoryKeys.Contains(x.Key))
           .ToDictionary(x => x.Key, x => x.Directory, StringComparer.OrdinalIgnoreCase);

        var directoriesToInsert = new List<StorageDirectory>();

        foreach (var missingKey in allDirectoryKeys.Where(k => !existingDirectoryLookup.ContainsKey(k)))
        {
            directoriesToInsert.Add(candidateDirectories[missingKey]);
        }

        if (directoriesToInsert.Count > 0)
        {
            await _dbContext.StorageDirectories.AddRangeAsync(directoriesToInsert, cancellationToken);
            // After this save every key in allDirectoryKeys has an entry in
            // existingDirectoryLookup, with the generated Id filled in.
            await _dbContext.SaveChangesAsync(cancellationToken); // Get IDs for new directories

            // Update lookup with tracked IDs
            foreach (var d in directoriesToInsert)
            {
                var key = d.StorageVolume != null
                    ? Path.Combine(d.StorageVolume.VolumeName, d.DirectoryName)
                    : d.DirectoryName;
                existingDirectoryLookup[key] = d;
            }
        }

        // BATCH RESOLVE IMAGES
        var dirEntityIds = existingDirectoryLookup.Values.Select(d => d.Id).ToList();
        // Only the directory id and file name are loaded, which is enough to tell which discovered
        // files are already stored.
        var existingImages = await _dbContext.ImageEntities
           .Where(p => dirEntityIds.Contains(p.StorageDirectoryId))
           .Select(p => new { p.StorageDirectoryId, p.FileName })
           .ToListAsync(cancellationToken);

        var existingImagesByDirectory = new Dictionary<int, HashSet<string>>();
        foreach (var image in existingImages)
        {
            if (!existingImagesByDirectory.TryGetValue(image.StorageDirectoryId, out var imageNames))
            {
                imageNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                existingImagesByDirectory[image.StorageDirectoryId] = imageNames;
            }
            imageNames.Add(image.FileName);
        }

        var imagesToInsert = new List<ImageEntity>();

        foreach (var group in groups)
        {
            if (!directoryKeyByPath.TryGetValue(group.Key, out var groupDirectoryKey) ||
                !existingDirectoryLookup.TryGetValue(groupDirectoryKey, out var dirEntity)) continue;

            // A directory with no stored images gets an empty set, so every file in its group
            // counts as new.
            var existingImageNamesInDirectory = existingImagesByDirectory.TryGetValue(dirEntity.Id, out var knownNames)
                ? knownNames
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var newImageNamesInDirectory = group.Where(p => !existingImageNamesInDirectory.Contains(p.FileName));

            foreach (var item in newImageNamesInDirectory)
            {
                // Size and creation time are read from disk at this point; FileInfo.Length throws
                // if the file no longer exists, and batches saved before that stay in the
                // database.
                var fileInfo = new FileInfo(item.FilePath);

                // Valid status stays unknown (null) only for files whose discovery succeeded; any
                // other status marks the image invalid at once. Width and height start at 0.
                imagesToInsert.Add(new ImageEntity
                {
                    FileName = item.FileName,
                    FileSizeBytes = fileInfo.Length,
                    DateFileCreated = fileInfo.CreationTime,
                    StorageDirectoryId = dirEntity.Id,
                    MediaSourceDirectoryEntityId = item.MediaSourceDirectoryEntityId,
                    IsValidImage = item.ProcessingStatus == FileQueueStatus.Success ? null : false,
                    Width = 0,
                    Height = 0
                });

                // A flush every BatchSize images caps the number of entities added per save, e.g.
                // 2500 new files save at 1000 and 2000, and the last 500 are saved after the loop.
                if (imagesToInsert.Count >= BatchSize)
                {
                    await _dbContext.ImageEntities.AddRangeAsync(imagesToInsert, cancellationToken);
                    await _dbContext.SaveChangesAsync(cancellationToken);
                    insertedImages.AddRange(imagesToInsert);
                    imagesToInsert.Clear();
                }
            }
        }

        if (imagesToInsert.Count > 0)
        {
            await _dbContext.ImageEntities.AddRangeAsync(imagesToInsert, cancellationToken);
            await _dbContext.SaveChangesAsync(cancellationToken);
            insertedImages.AddRange(imagesToInsert);
            // The image count is logged only when this closing save runs.
            await BroadcastCountsAsync(cancellationToken);
        }
        // Holds every image saved in this call, with IDs filled in by the saves.
        return insertedImages;
    }

    /// <summary>
    /// Persists a batch of discovered files (see AddFilesFromFolderAsync); returns the new images.
    /// </summary>
    public Task<List<ImageEntity>> HandleFileDiscoveredResultAsync(List<FileDiscoveredResult> discoveredFiles, CancellationToken cancellationToken)
        => AddFilesFromFolderAsync(discoveredFiles, cancellationToken);

    /// <summary>
    /// Full paths of the images already recorded for a media source directory.
    /// </summary>
    public Task<HashSet<string>> GetExistingImagePathsForMediaSourceDirectoryEntityAsync(int mediaSourceDirectoryEntityId, CancellationToken cancellationToken)
        => GetRelativePathsByDirectoryPathAsync(mediaSourceDirectoryEntityId, cancellationToken);

    /// <summary>
    /// Shared by image insert batches and delete chunks.
    /// </summary>
    private const int BatchSize = 1000;

    /// <summary>
    /// Always builds a new, unsaved volume; the mount path starts equal to the volume name and
    /// LastSeen is stamped in UTC.
    /// </summary>
    private static StorageVolume GetOrCreateVolume(string volumeName) => new()
    {
        VolumeName = volumeName,
        MountPath = volumeName,
        IsAvailable = true,
        LastSeen = DateTime.UtcNow
    };

    /// <summary>Logs the number of images now recorded.</summary>
    private async Task BroadcastCountsAsync(CancellationToken cancellationToken)
    {
        // Uses its own short-lived context, so the count covers every image row in the table, not
        // only this batch.
        using var context = _dbContextFactory.CreateDbContext();
        var count = await context.ImageEntities.CountAsync(cancellationToken);
        _liveGalleryLogger.LogInformation($"[DatabaseService] Images recorded: {count}");
    }

    public async Task DeleteIndexStatusByFilePathsAsync(IEnumerable<string> filePaths, CancellationToken cancellationToken = default)
    {
        // The case-insensitive set drops paths that differ only in letter case before the ID
        // lookup.
        var pathsSet = new HashSet<string>(filePaths, StringComparer.OrdinalIgnoreCase);
        var idsToDelete = (await GetImageIdsByPathsAsync(pathsSet, cancellationToken)).Values.ToList();
        using var _dbContext = _dbContextFactory.CreateDbContext();

        if (idsToDelete.Count > 0)
        {
            // Each chunk runs as one set-based DELETE without loading entities, e.g. 2500 IDs give
            // three statements of 1000, 1000 and 500. No transaction is opened here, so chunks
            // already run stay deleted if a later one fails.
            foreach (var chunk in idsToDelete.Chunk(BatchSize))
            {
                await _dbContext.ImageEntities.Where(p => chunk.Contains(p.Id))
                   .ExecuteDeleteAsync(cancellationToken);
            }
            // The image count is logged only when at least one ID was found.
            await BroadcastCountsAsync(cancellationToken);
        }
    }
    #endregion
}
