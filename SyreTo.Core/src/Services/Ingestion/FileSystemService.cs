/*
 * Walks a media source folder tree and either feeds new image files into the ingestion pipeline or
 * counts them for a summary. Both paths share EnumerateImageFiles, a lazy depth-first walker that
 * yields image files with a hidden-or-system flag and can bump shared counters as it goes.
 * StartMonitoringAsync, the instance path, compares what it finds against the known paths given at
 * construction: it writes unknown files to a channel and marks known files it never saw as
 * missing. StreamSourceFolderSummaryAsync, the static path, only counts. Dispose cancels a running
 * StartMonitoringAsync through a token linked into it.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using SyreTo.Core.Configuration;
using SyreTo.Core.Helpers;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;

namespace SyreTo.Core.Services.Ingestion;

/// <summary>
/// Scans one media source folder (recursively, skipping hidden and system folders) for image files
/// whose extension the licence allows, and writes each file not yet in the database to the
/// discovery channel as a <see cref="FileDiscoveredResult"/>. Known files no longer found are
/// marked missing.
/// </summary>
public sealed class FileSystemService : IDisposable
{
    private readonly MediaSourceDirectoryEntity _directory;
    /// <summary>
    /// Known image paths for this folder. Membership decides between writing a file out and
    /// skipping it.
    /// </summary>
    private readonly HashSet<string> _existingPaths;
    private readonly LiveGallerySettings _settings;
    private readonly ILiveGalleryLogger _logger;
    /// <summary>
    /// Receives the number of image files found, and is called once per scan whatever the outcome.
    /// </summary>
    private readonly Action<int>? _onNewSearchCompleted;
    private readonly IImageRepository _imageRepository;
    /// <summary>
    /// Receives the ids that a scan marked missing, and is called only when there is at least one.
    /// </summary>
    private readonly Action<IReadOnlyList<int>>? _onDeletedFilesSerialized;
    private readonly Action<IReadOnlyList<int>>? _onInvalidateIds;
    /// <summary>
    /// Cancelled by Dispose so that a scan in progress stops.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();

    public FileSystemService(
        MediaSourceDirectoryEntity directory,
        HashSet<string>? existingPaths,
        LiveGallerySettings settings,
        ILiveGalleryLogger logger,
        Action<int>? onNewSearchCompleted,
        IImageRepository imageRepository,
        Action<IReadOnlyList<int>>? onDeletedFilesSerialized = null,
        Action<IReadOnlyList<int>>? onInvalidateIds = null)
    {
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        // Copies the given paths into a new set that ignores case, so the caller's set is never
        // changed and a null set gives an empty one.
        _existingPaths = new HashSet<string>(existingPaths ?? [], StringComparer.OrdinalIgnoreCase);
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _onNewSearchCompleted = onNewSearchCompleted;
        _imageRepository = imageRepository;
        _onDeletedFilesSerialized = onDeletedFilesSerialized;
        _onInvalidateIds = onInvalidateIds;
    }

    /// <summary>Extensions (lower case, with the dot) of the formats a licence allows.</summary>
    public static HashSet<string> GetSupportedImageFormatsHashset(IEnumerable<string>? licensedFormats)
    {
        // A null licence list falls back to the free formats. Each entry gets a leading dot and
        // lower case, so "JPG" and ".PNG" become ".jpg" and ".png". The set also ignores case, so
        // an extension such as ".JPG" still matches.
        var formats = licensedFormats ?? ImageFormatHelper.SupportedImageExtensions_FreeOnly;
        return new HashSet<string>(
            formats.Select(f => f.StartsWith('.') ? f.ToLowerInvariant() : "." + f.ToLowerInvariant()),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scans the folder once. Every image file found counts towards the folder total reported
    /// through onNewSearchCompleted; only files the database does not know are written out. A
    /// folder that does not exist is logged and reported as holding no images.
    /// </summary>
    public async Task StartMonitoringAsync(ChannelWriter<IPhotoProcessingResult> writer, CancellationToken cancellationToken)
    {
        // Either the caller's token or Dispose ends the scan.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposeCts.Token);
        var token = linked.Token;
        int imagesFound = 0;
        int newFiles = 0;
        try
        {
            // Returning here still runs the finally block, which reports zero images.
            if (!Directory.Exists(_directory.Path))
            {
                _logger.LogWarning($"[FileSystemService] Source folder not found: {_directory.Path} (drive may be disconnected)");
                return;
            }

            // The licence is read on every scan, so a change to the allowed formats applies to the
            // next scan.
            var license = await new LicenseService().GetLicenseAsync().ConfigureAwait(false);
            var allowedExtensions = GetSupportedImageFormatsHashset(license.SupportedFormats);
            // Starts with every known path. Each file seen on disk is removed below, so what
            // remains afterwards was not found.
            var vanishedPaths = new HashSet<string>(_existingPaths, StringComparer.OrdinalIgnoreCase);

            foreach (var file in EnumerateImageFiles(_directory.Path, allowedExtensions, _logger))
            {
                token.ThrowIfCancellationRequested();
                // A path is removed before the hidden check, so a hidden known file is never
                // marked missing.
                vanishedPaths.Remove(file.Path);
                // Hidden or system files are neither counted nor written out.
                if (file.IsHiddenOrSystem)
                    continue;

                imagesFound++;
                // Known files add to the folder total but are not written out again.
                if (_existingPaths.Contains(file.Path))
                    continue;

                await writer.WriteAsync(new FileDiscoveredResult
                {
                    FilePath = file.Path,
                    FileName = Path.GetFileName(file.Path),
                    MediaSourceDirectoryEntityId = _directory.Id,
                    ProcessingStatus = FileQueueStatus.Success,
                    Success = true,
                    IsValidImage = true
                }, token).ConfigureAwait(false);
                newFiles++;
            }

            // Known files no longer on disk are marked missing.
            var deletedIds = (await _imageRepository.GetImageIdsByPathsAsync(vanishedPaths, token).ConfigureAwait(false)).Values.ToList();
            foreach (var id in deletedIds)
                await _imageRepository.MarkImageMissingAsync(id, token).ConfigureAwait(false);
            if (deletedIds.Count > 0)
                _onDeletedFilesSerialized?.Invoke(deletedIds);

            _logger.LogInformation($"[FileSystemService] {_directory.Path}: {imagesFound} image files, {newFiles} new, {deletedIds.Count} missing.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged and not rethrown, and the finally block reports the count
            // reached so far.
            _logger.LogInformation($"[FileSystemService] Scan of {_directory.Path} cancelled after {imagesFound} image files.");
        }
        catch (Exception ex)
        {
            // Other errors are logged and swallowed, so the caller's task completes normally.
            _logger.LogError(ex, $"[FileSystemService] Scan of {_directory.Path} failed.");
        }
        finally
        {
            // Runs on every path out of the method, including a missing folder, cancellation and
            // failure.
            _onNewSearchCompleted?.Invoke(imagesFound);
        }
    }

    /// <summary>
    /// Streams cumulative summaries of a folder scan: one every 500 image files and a final one
    /// with IsComplete set. Throws DirectoryNotFoundException for a missing folder.
    /// </summary>
    public static async IAsyncEnumerable<SourceFolderSummary> StreamSourceFolderSummaryAsync(
        string path,
        IReadOnlySet<string> allowedExtensions,
        ILiveGalleryLogger logger,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Because this is an async iterator, the exception surfaces at the caller's first
        // MoveNextAsync, not when the method is called.
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException($"Source folder not found: {path}");

        var started = DateTime.UtcNow;
        var stopwatch = Stopwatch.StartNew();
        var byExtension = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int totalFiles = 0, imageFiles = 0, discoverable = 0, hidden = 0;
        // StrongBox lets the iterator walker update counts that this method reads between files,
        // since iterator methods cannot take ref parameters.
        var hiddenDirectories = new StrongBox<int>(0);
        // Counts every file seen, image or not. It is copied into totalFiles before each summary
        // is built.
        var totalFilesBox = new StrongBox<int>(0);

        // Copies the extension counts, so a summary already handed out does not change later.
        // PercentageComplete is only ever 0 or 100.
        SourceFolderSummary Build(bool complete) => new()
        {
            SourcePath = path,
            TotalFiles = totalFiles,
            TotalImageFiles = imageFiles,
            DiscoverableImageFiles = discoverable,
            HiddenOrSystemImageFiles = hidden,
            HiddenOrSystemDirectoryCount = hiddenDirectories.Value,
            ImagesByExtension = new Dictionary<string, int>(byExtension, StringComparer.OrdinalIgnoreCase),
            ScanDurationSeconds = stopwatch.Elapsed.TotalSeconds,
            ScanStartTimeUtc = started,
            ScanEndTimeUtc = DateTime.UtcNow,
            DriveType = GetDriveType(path),
            PercentageComplete = complete ? 100 : 0,
            IsComplete = complete
        };

        foreach (var file in EnumerateImageFiles(path, allowedExtensions, logger, hiddenDirectories, totalFilesBox))
        {
            cancellationToken.ThrowIfCancellationRequested();
            totalFiles = totalFilesBox.Value;
            imageFiles++;
            if (file.IsHiddenOrSystem) hidden++; else discoverable++;
            // Lower case, so ".JPG" and ".jpg" share one entry.
            var extension = Path.GetExtension(file.Path).ToLowerInvariant();
            byExtension[extension] = byExtension.GetValueOrDefault(extension) + 1;
            // Yields a partial summary after every 500 image files. With 1,000 images, partial
            // summaries come at 500 and 1,000, followed by the final one.
            if (imageFiles % 500 == 0)
            {
                yield return Build(false);
                await Task.Yield();
            }
        }

        // Reads the total once more after the walk, picking up non-image files found after the
        // last image.
        totalFiles = totalFilesBox.Value;
        var summary = Build(true);
        logger.LogInformation(summary.ToLogSummary());
        yield return summary;
    }

    /// <summary>
    /// Uses an explicit stack, so deep trees do not grow the call stack. It yields lazily, a
    /// folder's own files before any of its subfolders. A folder that cannot be read is logged and
    /// skipped whole. Hidden or system subfolders are counted and never entered, while hidden or
    /// system files are still yielded with their flag set.
    /// </summary>
    private static IEnumerable<(string Path, bool IsHiddenOrSystem)> EnumerateImageFiles(
        string root,
        IReadOnlySet<string> allowedExtensions,
        ILiveGalleryLogger logger,
        StrongBox<int>? hiddenDirectories = null,
        StrongBox<int>? totalFiles = null)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            string[] files, directories;
            try
            {
                // Both listings sit in one try, so a failure in either skips that folder entirely,
                // including its subfolders.
                files = Directory.GetFiles(current);
                directories = Directory.GetDirectories(current);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                logger.LogWarning($"[FileSystemService] Cannot read {current}: {ex.Message}");
                continue;
            }

            foreach (var file in files)
            {
                // Counted before the extension test, so this total includes files that are not
                // images.
                if (totalFiles != null) totalFiles.Value++;
                // Path.GetExtension includes the dot, as the set does. A file with no extension
                // gives an empty string and never matches.
                if (!allowedExtensions.Contains(Path.GetExtension(file)))
                    continue;
                yield return (file, IsHiddenOrSystem(file));
            }

            foreach (var directory in directories)
            {
                // Only child folders are tested. The root is pushed without this check, so a
                // hidden root is still scanned.
                if (IsHiddenOrSystem(directory))
                {
                    if (hiddenDirectories != null) hiddenDirectories.Value++;
                    continue;
                }
                pending.Push(directory);
            }
        }
    }

    /// <summary>
    /// If the attributes cannot be read, the path is treated as visible.
    /// </summary>
    private static bool IsHiddenOrSystem(string path)
    {
        try
        {
            return (File.GetAttributes(path) & (FileAttributes.Hidden | FileAttributes.System)) != 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static DriveType GetDriveType(string path)
    {
        try
        {
            // The drive is found from the root of the full path. Any failure gives
            // DriveType.Unknown.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)) ?? path).DriveType;
        }
        catch (Exception)
        {
            return DriveType.Unknown;
        }
    }

    public void Dispose()
    {
        // Cancels the linked token of any StartMonitoringAsync still running before the source is
        // disposed.
        _disposeCts.Cancel();
        _disposeCts.Dispose();
    }
}
