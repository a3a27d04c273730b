/*
 * Keeps the list of media source folders and scans those folders for logging. Reads each use their
 * own short-lived context with no lock. Adds and removes take WriteSemaphore, so a check followed
 * by a write cannot overlap another writer. The scan logger reads the stored folders, then streams
 * progress summaries for each folder from FileSystemService. Its non-blocking wrapper starts that
 * scan on the thread pool and returns at once.
 */
namespace SyreTo.Core.DataBase
{
    using SyreTo.Core.Models;
    using SyreTo.Core.Services.Ingestion;
    using Microsoft.EntityFrameworkCore;

    public partial class DatabaseService
    {
        /// <summary>
        /// Results are untracked and sorted by path, so callers get a stable order.
        /// </summary>
        public async Task<List<MediaSourceDirectoryEntity>> GetMediaSourceDirectoriesAsync(CancellationToken cancellationToken)
        {
            using var context = _dbContextFactory.CreateDbContext();
            return await context.MediaSourceDirectories
                .AsNoTracking()
                .OrderBy(d => d.Path)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }


        /// <summary>
        /// Returns the same path order as GetMediaSourceDirectoriesAsync, without loading whole
        /// entities.
        /// </summary>
        public async Task<List<string>> GetMediaSourceDirectoryPathsAsync(CancellationToken cancellationToken = default)
        {
            using var context = _dbContextFactory.CreateDbContext();
            return await context.MediaSourceDirectories
                .AsNoTracking()
                .OrderBy(d => d.Path)
                .Select(d => d.Path)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Adding is idempotent. A path that is already stored returns its existing row, so no
        /// duplicate is inserted. A blank or whitespace path throws before the lock is taken.
        /// </summary>
        public async Task<MediaSourceDirectoryEntity> AddMediaSourceDirectoryAsync(string path, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Path cannot be empty", nameof(path));

            // The lock covers both the lookup and the insert. Without it, two concurrent adds of
            // the same path could both miss the lookup and both insert.
            await using var _ = await AsyncSemaphoreLock.WaitAsync(WriteSemaphore, cancellationToken);
            using var context = _dbContextFactory.CreateDbContext();

            var existing = await context.MediaSourceDirectories
                .FirstOrDefaultAsync(d => d.Path == path, cancellationToken)
                .ConfigureAwait(false);

            if (existing != null)
                return existing;

            var entity = new MediaSourceDirectoryEntity { Path = path };
            context.MediaSourceDirectories.Add(entity);
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return entity;
        }

        /// <summary>
        /// Returns false for a blank path or an unknown path, and true only after the row is
        /// deleted and saved.
        /// </summary>
        public async Task<bool> RemoveMediaSourceDirectoryAsync(string path, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            await using var _ = await AsyncSemaphoreLock.WaitAsync(WriteSemaphore, cancellationToken);
            using var context = _dbContextFactory.CreateDbContext();

            var existing = await context.MediaSourceDirectories
                .FirstOrDefaultAsync(d => d.Path == path, cancellationToken)
                .ConfigureAwait(false);

            if (existing == null)
                return false;

            context.MediaSourceDirectories.Remove(existing);
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Scans the folders one after another. Any exception in one folder is logged and the loop
        /// moves on, so one bad or unplugged drive does not stop the others.
        /// </summary>
        public async Task LogMediaSourceSummariesAsync(CancellationToken cancellationToken = default)
        {
            var sources = await GetMediaSourceDirectoriesAsync(cancellationToken).ConfigureAwait(false);

            if (sources.Count == 0)
            {
                _liveGalleryLogger.LogInformation(
                    "[MediaSources] No media source directories configured.",
                    caller: nameof(LogMediaSourceSummariesAsync));
                return;
            }

            _liveGalleryLogger.LogInformation(
                $"[MediaSources] Scanning {sources.Count} configured source folder(s)...",
                caller: nameof(LogMediaSourceSummariesAsync));

            // Extensions are compared ignoring case, so ".JPG" and ".jpg" count the same.
            var allowedExtensions = new HashSet<string>(
                Helpers.ImageFormatHelper.SupportedImageExtensions_ALL,
                StringComparer.OrdinalIgnoreCase);
            foreach (var source in sources)
            {
                try
                {
                    await foreach (var summary in FileSystemService.StreamSourceFolderSummaryAsync(source.Path, allowedExtensions, _liveGalleryLogger, cancellationToken).ConfigureAwait(false))
                    {
                        // Only in-progress summaries are logged. A summary marked complete is read
                        // from the stream but produces no log line.
                        if (!summary.IsComplete)
                        {
                            _liveGalleryLogger.LogInformation(
                                $"[SourceScan] Progress: {source.Path} | {summary.TotalFiles:N0} files scanned, {summary.DiscoverableImageFiles:N0} images found " +
                                $"({summary.ScanDurationSeconds:F1}s elapsed, {summary.PercentageComplete:F1}% estimated)",
                                caller: nameof(LogMediaSourceSummariesAsync));
                        }
                    }
                }
                catch (DirectoryNotFoundException)
                {
                    _liveGalleryLogger.LogWarning(
                        "[MediaSources] Source folder not found: " + source.Path + " (drive may be disconnected)",
                        caller: nameof(LogMediaSourceSummariesAsync));
                }
                catch (Exception ex)
                {
                    _liveGalleryLogger.LogError(
                        "[MediaSources] Failed to scan " + source.Path + ": " + ex.Message,
                        caller: nameof(LogMediaSourceSummariesAsync));
                }
            }
        }

        /// <summary>
        /// The caller is not blocked and gets no task to await. If the token is already cancelled,
        /// Task.Run does not start the work.
        /// </summary>
        public void LogMediaSourceSummariesAsync_NonBlocking(CancellationToken cancellationToken = default)
        {
            // Fire-and-forget
            _ = Task.Run(async () =>
            {
                // Exceptions are caught inside the task, so the discarded task never ends in an
                // unobserved fault.
                try
                {
                    await LogMediaSourceSummariesAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _liveGalleryLogger.LogError(
                        "[MediaSources] Source folder scan failed (non-critical): " + ex.Message,
                        caller: nameof(LogMediaSourceSummariesAsync_NonBlocking));
                }
            }, cancellationToken);
        }
    }
}
