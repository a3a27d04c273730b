using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SyreTo.Core.Logging;
using SyreTo.Core.DataBase;
using SyreTo.Core.Services.Telemetry.Models;

namespace SyreTo.Core.Services.Telemetry;

/// <summary>
/// Central service for collecting and managing application telemetry and statistics.
/// </summary>
public sealed class TelemetryService : ITelemetryService, IDisposable
{
    private readonly DatabaseService _databaseService;
    private readonly ILiveGalleryLogger _logger;
    private readonly SemaphoreSlim _initLock = new(1, 1);
    
    private bool _initialized;
    private bool _disposed;
    /// <summary>
    /// Plain bool, not synchronized: the handler reads it on whatever thread sets a DatabaseStats
    /// property, so a write made during a load from another thread may be swallowed.
    /// </summary>
    private bool _batchLoadInProgress;

    /// <summary>
    /// Initializes a new instance of the TelemetryService.
    /// </summary>
    /// <param name="databaseService">The database service instance.</param>
    /// <param name="logger">The logger instance.</param>
    public TelemetryService(DatabaseService databaseService, ILiveGalleryLogger logger)
    {
        _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Initialize stats objects
        DatabaseStats = new DatabaseStats();
        // Forwards each DatabaseStats property change as a Database event, except while a batch
        // load is copying a snapshot.
        DatabaseStats.PropertyChanged += (s, e) =>
        {
            // Skip event firing during batch loading to prevent overwhelming subscribers
            if (!_batchLoadInProgress)
            {
                OnStatsChanged(new StatsChangedEventArgs
                {
                    Category = StatsCategory.Database,
                    Timestamp = DateTime.UtcNow,
                    ChangeDescription = $"Database property changed: {e.PropertyName}"
                });
            }
        };

        ProcessingStats = new ProcessingStats();
        // Processing changes are never batched, so every ProcessingStats property change raises
        // its own event.
        ProcessingStats.PropertyChanged += (s, e) =>
        {
            OnStatsChanged(new StatsChangedEventArgs
            {
                Category = StatsCategory.Processing,
                Timestamp = DateTime.UtcNow,
                ChangeDescription = $"Processing property changed: {e.PropertyName}"
            });
        };
    }

    /// <summary>
    /// The stats instance for database metrics.
    /// </summary>
    public DatabaseStats DatabaseStats { get; }

    /// <summary>
    /// The stats instance for processing metrics.
    /// </summary>
    public ProcessingStats ProcessingStats { get; }

    /// <summary>
    /// Occurs when any statistic in DatabaseStats or ProcessingStats changes.
    /// </summary>
    public event EventHandler<StatsChangedEventArgs>? StatsChanged;

    /// <summary>
    /// Initializes the telemetry service by loading initial statistics from the database.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Fast path without the lock; the flag is checked again inside the lock so two concurrent
        // callers still load only once.
        if (_initialized)
        {
            _logger.LogDebug("[TelemetryService] Already initialized, skipping.");
            return;
        }

        await _initLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another caller may have finished initializing while this one waited on the lock.
            if (_initialized) return;

            _logger.LogInformation("[TelemetryService] Initializing telemetry service...");

            var stopwatch = Stopwatch.StartNew();

            // Load initial database statistics
            await LoadDatabaseStatsAsync(cancellationToken).ConfigureAwait(false);

            // Set only after a successful load; if the snapshot throws, the flag stays false and
            // the next call retries.
            _initialized = true;
            stopwatch.Stop();

            _logger.LogInformation(
                $"[TelemetryService] Initialized in {stopwatch.ElapsedMilliseconds}ms. " +
                $"Database stats loaded: {DatabaseStats.TotalMediaItems} media items, {DatabaseStats.TotalFaces} faces, {DatabaseStats.TotalPeople} people");

            // Fire event after initialization to notify subscribers that initial load is complete
            OnStatsChanged(new StatsChangedEventArgs
            {
                Category = StatsCategory.Database,
                Timestamp = DateTime.UtcNow,
                ChangeDescription = "Initial database stats loaded"
            });
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Refreshes database statistics from the database.
    /// Use this when you need to ensure stats are up-to-date after external changes.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    public async Task RefreshDatabaseStatsAsync(CancellationToken cancellationToken = default)
    {
        // Before initialization this delegates to InitializeAsync, which already loads the stats,
        // so returning avoids a second load.
        if (!_initialized)
        {
            _logger.LogWarning("[TelemetryService] RefreshDatabaseStatsAsync called before initialization. Initializing now...");
            await InitializeAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // Shares the init lock so a refresh never overlaps initialization or another refresh.
        await _initLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _logger.LogInformation("[TelemetryService] Refreshing database statistics...");

            var stopwatch = Stopwatch.StartNew();
            await LoadDatabaseStatsAsync(cancellationToken).ConfigureAwait(false);
            stopwatch.Stop();

            _logger.LogInformation(
          $"[TelemetryService] Database stats refreshed in {stopwatch.ElapsedMilliseconds}ms. " +
          $"TotalMediaItems: {DatabaseStats.TotalMediaItems}");
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Callers must hold _initLock; this method does not take it itself.
    /// </summary>
    private async Task LoadDatabaseStatsAsync(CancellationToken cancellationToken)
    {
        // Create a new snapshot with fresh data each time
        var snapshot = await _databaseService.CreateSnapshotAsync(cancellationToken).ConfigureAwait(false);

        // Set flag to prevent individual property change events during batch update
        _batchLoadInProgress = true;
        // The snapshot is fetched before the flag is set, so a failed or cancelled fetch leaves
        // the flag untouched and the current stats unchanged.
        try
        {
            DatabaseStats.TotalMediaItems = snapshot.TotalMediaItems;
            DatabaseStats.TotalPhotos = snapshot.TotalPhotos;
            DatabaseStats.TotalVideos = snapshot.TotalVideos;
            DatabaseStats.TotalFaces = snapshot.TotalFaces;
            DatabaseStats.TotalPeople = snapshot.TotalPeople;
            DatabaseStats.TotalTags = snapshot.TotalTags;
            DatabaseStats.TotalPhotoPanoramaImages = snapshot.TotalPhotoPanoramaImages;
            DatabaseStats.TotalPhotoUltraPanoramaImages = snapshot.TotalPhotoUltraPanoramaImages;
            DatabaseStats.TotalPhotoVerticalPanoramaImages = snapshot.TotalPhotoVerticalPanoramaImages;
            DatabaseStats.MediaSourceDirectories = snapshot.MediaSourceDirectories;
            DatabaseStats.ItemsPendingThumbnails = snapshot.ItemsPendingThumbnails;
            DatabaseStats.ItemsPendingFaceDetection = snapshot.ItemsPendingFaceDetection;
            DatabaseStats.ItemsPendingMetadataExtraction = snapshot.ItemsPendingMetadataExtraction;
            DatabaseStats.UnidentifiedFaces = snapshot.UnidentifiedFaces;
            DatabaseStats.TotalDatabaseSizeBytes = snapshot.TotalDatabaseSizeBytes;
            DatabaseStats.TotalThumbnailSizeBytes = snapshot.TotalThumbnailSizeBytes;
            DatabaseStats.TotalCroppedFacesSizeBytes = snapshot.TotalCroppedFacesSizeBytes;
            DatabaseStats.LastFullScan = snapshot.LastFullScan;
            DatabaseStats.LastIngestion = snapshot.LastIngestion;
        }
        finally
        {
            // Reset in finally so a throwing setter cannot leave events suppressed for good.
            _batchLoadInProgress = false;
        }

        // Fire a single batch event to notify subscribers that all stats were updated
        OnStatsChanged(new StatsChangedEventArgs
        {
            Category = StatsCategory.Database,
            Timestamp = DateTime.UtcNow,
            ChangeDescription = "Database stats batch loaded"
        });
    }

    /// <summary>
    /// Updates a database statistic by a delta value.
    /// </summary>
    /// <param name="statisticName">The name of the statistic to update (e.g., "TotalMediaItems").</param>
    /// <param name="delta">The delta amount to add to the current value.</param>
    public void UpdateDatabaseStat(string statisticName, int delta)
    {
        // Before initialization the delta is still applied, but the next load overwrites every
        // database stat with the snapshot, so the change is lost.
        if (!_initialized)
        {
            _logger.LogWarning($"[TelemetryService] UpdateDatabaseStat called before initialization. " +
           $"Stat: {statisticName}, Delta: {delta}. Update queued but may not be accurate.");
        }

        _logger.LogDebug($"[TelemetryService] Updating database stat: {statisticName} by {delta}");
        // Raises a normal per-property event unless a batch load is in progress at the same
        // moment.
        DatabaseStats.UpdateStatistic(statisticName, delta);
    }

    /// <summary>
    /// Updates a processing statistic by a delta value.
    /// </summary>
    /// <param name="statisticName">The name of the statistic to update (e.g., "ItemsProcessed").</param>
    /// <param name="delta">The delta amount to add to the current value.</param>
    public void UpdateProcessingStat(string statisticName, int delta)
    {
        _logger.LogDebug($"[TelemetryService] Updating processing stat: {statisticName} by {delta}");
        ProcessingStats.UpdateStatistic(statisticName, delta);
    }

    /// <summary>
    /// Updates the processed count for a specific processing task.
    /// </summary>
    /// <param name="serviceName">The name of the service (e.g., "ThumbnailService", "FaceService").</param>
    /// <param name="delta">The number of items to increment (or decrement if negative).</param>
    public void UpdateServiceProcessedCount(string serviceName, int delta)
    {
        // Empty or whitespace names throw before anything is logged or changed.
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        
        _logger.LogDebug($"[TelemetryService] Updating service processed count: {serviceName} by {delta}");
        ProcessingStats.UpdateServiceProcessedCount(serviceName, delta);
    }

    /// <summary>
    /// Passes the dictionary straight through; its handling of null or empty input is decided by
    /// ProcessingStats.
    /// </summary>
    public void ReplaceServiceProcessedCounts(IReadOnlyDictionary<string, int> counts)
    {
        ProcessingStats.ReplaceServiceProcessedCounts(counts);
    }

    /// <summary>
    /// Raises the StatsChanged event.
    /// </summary>
    /// <param name="args">Event arguments describing the change.</param>
    private void OnStatsChanged(StatsChangedEventArgs args)
    {
        // Fire event synchronously - subscribers are responsible for dispatching to their UI thread if needed
        try
        {
            // Handlers run on the calling thread, which may be a background thread during loads.
            StatsChanged?.Invoke(this, args);
        }
        catch (Exception ex)
        {
            // One throwing handler stops the handlers after it in the invocation list, but the
            // exception never reaches the code that changed the stats.
            _logger.LogError(ex, $"[TelemetryService] Exception in StatsChanged event handler. Category: {args.Category}, Description: {args.ChangeDescription}");
            // Don't propagate - one bad subscriber shouldn't break others
        }
    }

    /// <summary>
    /// Disposes resources used by the telemetry service.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            // Disposing the lock while an init or refresh is waiting makes that call fail; the
            // service must not be used afterwards.
            _initLock.Dispose();
            _disposed = true;
        }
    }
}
