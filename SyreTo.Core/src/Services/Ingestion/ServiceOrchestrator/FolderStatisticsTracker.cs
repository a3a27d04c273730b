using System.Collections.Concurrent;
using SyreTo.Core.DataBase;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;

namespace SyreTo.Core.Services.Ingestion.ServiceOrchestrator;

/// <summary>
/// Tracks image processing statistics per folder.
/// FileSystemService tracks totals; others track processed counts.
/// </summary>
public sealed class FolderStatisticsTracker
{
    private readonly ILiveGalleryLogger _logger;
    private readonly ConcurrentDictionary<string, int> _totalImagesPerFolder;           // FolderPath → total images (source of truth)
    private readonly ConcurrentDictionary<(string FolderPath, string ServiceName), int> _processedCounts;  // (FolderPath, Service) → processed
    private readonly ConcurrentDictionary<int, string> _imageIdToFolder;  // Track which folder each image belongs to
    private readonly ConcurrentDictionary<int, string> _directoryIdToPath;  // Map DirectoryId → Full Path

    public FolderStatisticsTracker(ILiveGalleryLogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;

        _totalImagesPerFolder = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Keys use the default tuple comparer, so the folder path here is case-sensitive while
        // _totalImagesPerFolder ignores case; the same folder in two casings gives one total but
        // two processed rows.
        _processedCounts = new ConcurrentDictionary<(string, string), int>();
        _imageIdToFolder = new ConcurrentDictionary<int, string>();
        _directoryIdToPath = new ConcurrentDictionary<int, string>();

        _logger.LogInformation("Initialized with empty state");
    }

    /// <summary>
    /// Updates folder statistics for a batch of processed media results.
    /// FileSystemService updates TotalImagesPerFolder (adds new counts).
    /// Other services update ProcessedCounts per folder-service.
    /// </summary>
    public void RecordProcessedBatch(string serviceName, IEnumerable<IPhotoProcessingResult> processedResults)
    {
        if (string.IsNullOrWhiteSpace(serviceName) || processedResults == null)
        {
            return;
        }

        // Materialized once because the sequence is walked several times below; an IReadOnlyList
        // is used as is.
        var results = processedResults as IReadOnlyList<IPhotoProcessingResult> ?? processedResults.ToList();
        if (results.Count == 0)
        {
            return;
        }

        _logger.LogDebug($"RecordProcessedBatch called: service={serviceName}, resultCount={results.Count}");

        // Group by DirectoryId first (not by folder path)
        var groupedByDirectory = results
            .Where(r => r.MediaSourceDirectoryEntityId > 0)
            .GroupBy(r => r.MediaSourceDirectoryEntityId);

        int totalFolders = 0;
        int totalImages = 0;

        // Results without a positive directory ID were already filtered out of the grouping; this
        // only counts them for the warning.
        int droppedResultsCount = results.Count(r => r.MediaSourceDirectoryEntityId <= 0);
        if (droppedResultsCount > 0)
        {
            _logger.LogWarning($"{droppedResultsCount} results have MediaSourceDirectoryEntityId <= 0 for service {serviceName}");
        }

        foreach (var directoryGroup in groupedByDirectory)
        {
            int directoryId = directoryGroup.Key;

            if (!_directoryIdToPath.TryGetValue(directoryId, out string? folderPath))
            {
                _logger.LogWarning($"Directory ID {directoryId} not found in mapping for service {serviceName}. " +
                             $"Available IDs: {string.Join(", ", _directoryIdToPath.Keys)}");
                // Results for a directory that has not been registered are skipped and never
                // counted later, so registration has to happen before batches arrive.
                continue;
            }

            int countInFolder = directoryGroup.Count();

            // Only this exact, case-sensitive service name counts as a scan that found images;
            // every other name, including ones the snapshot never shows, adds to processed counts.
            if (serviceName == "FileSystemService")
            {
                int oldTotal = _totalImagesPerFolder.GetValueOrDefault(folderPath, 0);
                // Scan batches add to the total rather than replace it, so the same images
                // delivered twice are counted twice. Example: batches of 40 and then 25 for one
                // folder give 65.
                _totalImagesPerFolder.AddOrUpdate(folderPath, countInFolder,
                    (_, existingCount) => existingCount + countInFolder);
                // Read back after AddOrUpdate rather than summed by hand, so with concurrent
                // callers the logged new total can include other threads' additions.
                int newTotal = _totalImagesPerFolder[folderPath];

                _logger.LogInformation($"FileSystemService updated total for '{folderPath}': " +
                                       $"{oldTotal} → {newTotal} (+{countInFolder})");
            }
            else
            {
                var key = (folderPath, serviceName);
                _processedCounts.AddOrUpdate(key, countInFolder, (_, count) => count + countInFolder);
            }

            totalImages += countInFolder;
            totalFolders++;
        }

        if (totalImages > 0)
        {
            var counterLabel = serviceName == "FileSystemService" ? "total images" : "processed counts";
            _logger.LogInformation($"{serviceName} updated {counterLabel}: {totalImages} images across {totalFolders} folders");
        }
        else
        {
            _logger.LogWarning($"{serviceName} received {results.Count} results but could NOT map any to folders");
        }
    }

    /// <summary>
    /// Updates the mapping between an image ID and its folder path.
    /// </summary>
    public void UpdateImageFolderMapping(int imageId, int directoryId)
    {
        if (imageId <= 0 || directoryId <= 0)
        {
            return;
        }

        if (_directoryIdToPath.TryGetValue(directoryId, out string? folderPath))
        {
            // TryAdd keeps the first folder recorded for an image; a later call with another
            // directory does not move it.
            _imageIdToFolder.TryAdd(imageId, folderPath);
        }
    }

    /// <summary>
    /// Initializes baseline statistics from a DB snapshot at app startup.
    /// </summary>
    public async Task InitializeFromDatabaseAsync(
      List<FolderServiceStatistics>? dbStats,
      List<MediaSourceDirectoryEntity> mediaSourceDirectories)
    {
        // Runs before the empty-statistics early return, so directory mappings and zero totals
        // exist even on a first run with no saved statistics.
        foreach (var directory in mediaSourceDirectories)
        {
            // TryAdd keeps the first path seen for an ID; a changed path for the same ID is not
            // picked up.
            _directoryIdToPath.TryAdd(directory.Id, directory.Path);
            // ALSO initialize _totalImagesPerFolder with zero (will be updated by FileSystemService)
            _totalImagesPerFolder.TryAdd(directory.Path, 0);
        }

        if (dbStats == null || !dbStats.Any())
        {
            _logger.LogWarning("No initial folder statistics to load");
            return;
        }

        int foldersLoaded = 0;

        foreach (var stat in dbStats)
        {
            if (string.IsNullOrWhiteSpace(stat.FolderPath) || string.IsNullOrWhiteSpace(stat.ServiceName))
            {
                continue;
            }

            // Store total images per folder (source of truth)
            _totalImagesPerFolder.AddOrUpdate(stat.FolderPath, stat.TotalImagesInFolder,
                (_, _) => stat.TotalImagesInFolder);

            // Store processed count per folder-service
            var key = (stat.FolderPath, stat.ServiceName);
            // TryAdd keeps an existing count, so a duplicate (folder, service) row in the saved
            // statistics is ignored after the first one, while its total still overwrites.
            _processedCounts.TryAdd(key, stat.ProcessedCount);

            foldersLoaded++;
        }

        var diag = GetDiagnostics();
        _logger.LogInformation($"Initialized with {foldersLoaded} folder-service combinations " +
                               $"across {diag.TotalImagesPerFolderCount} folders, " +
                               $"{_directoryIdToPath.Count} directory ID mappings");
    }

    /// <summary>
    /// Creates a complete snapshot of all folder statistics for UI consumption.
    /// Returns cross-product: ALL known folders × ALL service combinations (0 for missing).
    /// </summary>
    public List<FolderProcessingProgress> CreateSnapshot()
    {
        DateTime startTime = DateTime.UtcNow;
        var progressSnapshot = new List<FolderProcessingProgress>();

        // Get unique set of folders from both data sources
        var allUniqueFolders = new HashSet<string>(_totalImagesPerFolder.Keys, StringComparer.OrdinalIgnoreCase);
        // Folders that have processed counts but no total still get rows, each with a total of 0.
        foreach (var (folderPath, _) in _processedCounts.Keys)
        {
            allUniqueFolders.Add(folderPath);
        }

        // Include all registered directories even those with NO processed images
        foreach (var path in _directoryIdToPath.Values)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                allUniqueFolders.Add(path);
            }
        }

        _logger.LogTrace($"CreateSnapshot: Found {allUniqueFolders.Count} unique folders, " +
                        $"{_processedCounts.Count} folder-service combinations");

        // The grid always has these four columns. A processed count under any other service name
        // is stored but never appears in a snapshot.
        string[] requiredServices = {
            "MetaDataService", "ThumbnailService",
            "FacialRecognitionService", "FaceIdentityResolutionService"
        };

        // Create all folder-service combinations for complete UI grid
        foreach (var folderPath in allUniqueFolders)
        {
            // Missing folders leave the out value at 0, so the row shows a total of 0 instead of
            // being left out.
            _totalImagesPerFolder.TryGetValue(folderPath, out int totalImagesInFolder);

            foreach (var service in requiredServices)
            {
                var key = (folderPath, service);
                _processedCounts.TryGetValue(key, out int processedImagesInFolder);

                progressSnapshot.Add(new FolderProcessingProgress
                {
                    FolderPath = folderPath,
                    ServiceName = service,
                    ProcessedCount = processedImagesInFolder,  // 0 if never processed by this service
                    TotalImagesInFolder = totalImagesInFolder  // Known from FileSystemService scan
                });
            }
        }

        TimeSpan duration = DateTime.UtcNow - startTime;
        // With F folders the snapshot holds F × 4 rows; for example 3 folders give 12 entries.
        _logger.LogTrace($"CreateSnapshot COMPLETE: Generated {progressSnapshot.Count} progress entries " +
                        $"({allUniqueFolders.Count} folders × {requiredServices.Length} services) " +
                        $"in {duration.TotalMilliseconds:F1}ms");

        return progressSnapshot;
    }

    /// <summary>
    /// Gets the total image count for a specific folder path.
    /// </summary>
    /// <param name="folderPath">The full path of the folder.</param>
    /// <returns>Total images count if found, otherwise 0.</returns>
    public int GetTotalImagesForFolder(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return 0;
        }

        return !_totalImagesPerFolder.TryGetValue(folderPath, out int total) ? 0 : total;
    }

    /// <summary>
    /// Adds image count to a directory's total using its database ID.
    /// Uses internal ID→path mapping for O(1) lookup.
    /// </summary>
    /// <param name="directoryId">The MediaSourceDirectoryEntity.Id from database.</param>
    /// <param name="count">Number of images found in this folder (ignored unless positive).</param>
    public void AddTotalImagesForDirectory(int directoryId, int count)
    {
        // Zero or negative counts are ignored, so this can only raise a total, never lower it.
        if (directoryId <= 0 || count <= 0)
        {
            return;
        }

        // Internal ONLY - no public exposure of _directoryIdToPath collection
        if (_directoryIdToPath.TryGetValue(directoryId, out string? folderPath))

        {
            _totalImagesPerFolder.AddOrUpdate(folderPath, count, (_, existing) => existing + count);
        }
    }

    /// <summary>
    /// Explicitly registers a media source directory with its database ID and full path.
    /// Call this before processing any files to ensure proper ID→path mapping.
    /// </summary>
    /// <param name="directoryId">The MediaSourceDirectoryEntity.Id from database</param>
    /// <param name="directoryPath">The full path of the media source directory</param>
    public void RegisterMediaSourceDirectory(int directoryId, string directoryPath)
    {
        if (directoryId <= 0 || string.IsNullOrWhiteSpace(directoryPath))
        {
            _logger.LogWarning($"Invalid directory registration: ID={directoryId}, Path={directoryPath ?? "null"}");
            return;
        }

        // TryAdd ensures we don't overwrite existing mappings
        if (_directoryIdToPath.TryAdd(directoryId, directoryPath))
        {
            _logger.LogInformation($"Registered new directory: ID={directoryId}, Path={directoryPath}");
        }
        else
        {
            _logger.LogDebug($"Directory already registered: ID={directoryId}, Path={directoryPath}");
        }
    }

    /// <summary>
    /// Gets diagnostic information about the tracker's current state.
    /// </summary>
    public (int TotalImagesPerFolderCount, int ImageIdToFolderCount, int ProcessedCountsCount) GetDiagnostics()
    {
        return (_totalImagesPerFolder.Count, _imageIdToFolder.Count, _processedCounts.Count);
    }
}
