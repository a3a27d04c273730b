    /*
     * Reads folder and tag data for pickers and statistics views, with each method opening its own
     * database context from the factory and disposing it when it returns. Folder statistics come
     * from two queries: a grouped image count per storage directory, and the source directories
     * with their storage directories and volumes. These are joined in memory by storage directory
     * id. Path lookup rebuilds full file paths from volume, directory and file name. Tag rows
     * carry an image-only count computed in the query.
     */
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using SyreTo.Core.Enums;
    using SyreTo.Core.Helpers;
    using SyreTo.Core.Interfaces;
    using SyreTo.Core.Models;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.Logging;

    namespace SyreTo.Core.DataBase;

    /// <summary>
    /// Central SQLite database service for LiveGallery.
    /// </summary>
    public partial class DatabaseService : IAsyncDisposable, IDisposable, IImageRepository
    {
        #region Image CRUD

        /// <summary>
        /// Returns one statistics row per ready storage directory, with its media item count,
        /// ordered by display name.
        /// </summary>
        public async Task<List<FolderServiceStatistics>> GetFolderServiceStatisticsAsync(
            CancellationToken cancellationToken = default)
        {
            // The context lives only for this call, so the returned objects are detached from it.
            await using SyreTo_DbContext context = _dbContextFactory.CreateDbContext();

            // Grouping and counting run in the database, so the images themselves are never
            // loaded; the key is the storage directory id.
            var directoryCounts = await context.ImageEntities
                .GroupBy(i => i.StorageDirectoryId)
                .Select(g => new { DirectoryId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.DirectoryId, x => x.Count, cancellationToken)
                .ConfigureAwait(false);

            // Counts are loaded in a separate grouped query, so only the directory rows, their
            // storage directories and those directories' volumes are materialised here, not the images.
            var directories = await context.MediaSourceDirectories
                .Include(d => d.StorageDirectories)
                .ThenInclude(s => s.StorageVolume)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            var results = new List<FolderServiceStatistics>();

            foreach (MediaSourceDirectoryEntity sourceDir in directories)
            {
                // Source directories whose storage directory collection is null are skipped, so
                // they add no rows.
                if (sourceDir.StorageDirectories == null)
                {
                    continue;
                }

                foreach (StorageDirectory storageDir in sourceDir.StorageDirectories
                             .Where(d => d.MediaProcessingStatus == MediaProcessingStatus.Ready))
                {
                    // A ready directory with no images has no dictionary entry, and TryGetValue
                    // then leaves mediaCount at 0, so it is still listed with a count of zero.
                    directoryCounts.TryGetValue(storageDir.Id, out int mediaCount);

                    // The volume's IsMobileDevice flag alone chooses between the two folder types.
                    FolderSourceType folderType = storageDir.StorageVolume.IsMobileDevice
                        ? FolderSourceType.MobileDeviceFolder
                        : FolderSourceType.WindowsFolder;

                    // Path and display name are both the directory name, with null becoming an
                    // empty string, so such rows sort first.
                    results.Add(new FolderServiceStatistics
                    {
                        FolderSourcePath = storageDir.DirectoryName ?? string.Empty,
                        FolderSourceType = folderType,
                        FolderDisplayName = storageDir.DirectoryName ?? string.Empty,
                        MediaItemsCount = mediaCount,
                        StorageDirectoryId = storageDir.Id
                    });
                }
            }

            // Sorting happens in memory after both loops, and the sorted rows are copied into a
            // new list.
            return [.. results.OrderBy(r => r.FolderDisplayName)];
        }

        /// <summary>
        /// Returns a case-insensitive hash set of the full paths (volume, directory and file name)
        /// of all images that belong to the given media source directory and have a storage directory.
        /// </summary>
        public async Task<HashSet<string>> GetRelativePathsByDirectoryPathAsync(
            int directoryId,
            CancellationToken cancellationToken = default)
        {
            await using SyreTo_DbContext context = _dbContextFactory.CreateDbContext();

            // Filtering and projection run in SQL, so only three string columns per image are
            // read.
            var rows = await context.ImageEntities
                .Where(img => img.MediaSourceDirectoryEntityId == directoryId && img.StorageDirectory != null)
                .Select(img => new
                {
                    img.StorageDirectory!.StorageVolume!.VolumeName,
                    img.StorageDirectory.DirectoryName,
                    img.FileName
                })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Paths that differ only in letter case count as one entry, so "A.jpg" and "a.jpg" in
            // the same folder give a single path.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                // Rows with any null part are skipped because Path.Combine throws on null
                // arguments.
                if (r.VolumeName is not null && r.DirectoryName is not null && r.FileName is not null)
                {
                    // For example, "D:\", "Photos" and "x.jpg" combine to "D:\Photos\x.jpg".
                    result.Add(Path.Combine(r.VolumeName, r.DirectoryName, r.FileName));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns every tag with images-only photo counts, ordered by display name (for tag pickers).
        /// </summary>
        public async Task<List<TagPhotoCountRow>> GetTagPickerRowsAsync(CancellationToken cancellationToken = default)
        {
            await using SyreTo_DbContext context = _dbContextFactory.CreateDbContext();
            // Tags marked SystemInternal are left out. The count includes only links whose entity
            // type is Image, and ordering by name runs in the query before rows are mapped to
            // TagPhotoCountRow.
            return await context.Tags
                .AsNoTracking()
                .Where(tag => tag.Designation != TagDesignation.SystemInternal)
                .Select(tag => new
                {
                    tag.Id,
                    tag.Name,
                    tag.TagType,
                    tag.Designation,
                    PhotoCount = tag.TaggedEntities.Count(link => link.EntityType == TaggedEntityType.Image)
                })
                .OrderBy(row => row.Name)
                .Select(row => new TagPhotoCountRow(
                    row.Id,
                    row.Name,
                    row.TagType,
                    row.Designation,
                    row.PhotoCount))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        #endregion
    }
