using SyreTo.Core.Configuration;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator.Configuration;
using SyreTo.Core.Services.Telemetry;
using SyreTo.Core.Services.Ingestion;
using SyreTo.Core.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace SyreTo.Core.Services.Ingestion.ServiceOrchestrator;

/// <summary>
/// Detects new files in media source directories and persists discovered results in batches.
/// </summary>
public class FileDiscoveryService : IFileDiscoveryService
{
    private readonly IImageRepository _imageRepository;
    private readonly LiveGallerySettings _settings;
    private readonly OrchestratorConfiguration? _configuration;
    private readonly ILiveGalleryLogger _logger;
    private readonly ITelemetryService TelemetryService;
    private readonly FolderStatisticsTracker? _folderStatisticsTracker;
    private readonly AsyncAutoResetEvent? _newDataSignal;
    private readonly Action<IReadOnlyList<int>>? _onFilesDeleted;
    private readonly Action<IReadOnlyList<int>>? _onInvalidateIds;

    public System.Threading.Channels.ChannelReader<IPhotoProcessingResult> DiscoveryResults => _discoveryChannel.Reader;

    /// <summary>
    /// Initializes a new instance of the <see cref="FileDiscoveryService"/> class.
    /// </summary>
    /// <param name="imageRepository">Repository for image persistence.</param>
    /// <param name="settings">Application settings.</param>
    /// <param name="configuration">Orchestrator configuration (channel capacities, batch sizes, etc.).</param>
    /// <param name="logger">Logger instance.</param>
    /// <param name="telemetryService">Telemetry service for tracking processing statistics.</param>
    /// <param name="onFilesDeleted">Optional callback invoked with deleted image IDs for cache invalidation.</param>
    /// <param name="onInvalidateIds">Optional callback invoked with image IDs that should be evicted from caches when files change on disk.</param>
    public FileDiscoveryService(
        IImageRepository imageRepository,
        LiveGallerySettings settings,
        OrchestratorConfiguration? configuration,
        ILiveGalleryLogger logger,
        ITelemetryService telemetryService,
        FolderStatisticsTracker? folderStatisticsTracker = null,
        AsyncAutoResetEvent? newDataSignal = null,
        Action<IReadOnlyList<int>>? onFilesDeleted = null,
        Action<IReadOnlyList<int>>? onInvalidateIds = null)
    {
        _imageRepository = imageRepository ?? throw new ArgumentNullException(nameof(imageRepository));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _configuration = configuration;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        TelemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
        _folderStatisticsTracker = folderStatisticsTracker;
        _newDataSignal = newDataSignal;
        _onFilesDeleted = onFilesDeleted;
        _onInvalidateIds = onInvalidateIds;
    }

    // Shared discovery channel — all FileSystemService writes feed one channel;
    // one in-memory batcher task commits DB batches (no write contention).
    private readonly Channel<IPhotoProcessingResult> _discoveryChannel = Channel.CreateBounded<IPhotoProcessingResult>(
        new BoundedChannelOptions(12000)
        {
            SingleWriter = false,
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait
        });

    private readonly List<FileSystemService> _fileSystemServices = new();

    /// <summary>
    /// Folder scans started by StartAllAsync that have not reported their total yet.
    /// </summary>
    public int PendingScans => Volatile.Read(ref _pendingScans);
    private int _pendingScans;

    /// <summary>
    /// True when every folder scan has reported and every discovered file has been saved.
    /// </summary>
    public bool IsIdle => PendingScans <= 0 && _discoveryChannel.Reader.Count == 0 && Volatile.Read(ref _batchesInFlight) == 0;
    private int _batchesInFlight;
    private readonly List<Task> _discoveryTasks = new();

    /// <summary>
    /// Start monitoring all directories at once and write discovered files to a single _discoveryChannel.
    /// </summary>
    public async Task StartAllAsync(IEnumerable<MediaSourceDirectoryEntity> directories, CancellationToken cancellationToken)
    {
        var directoryList = directories.ToList();
        Volatile.Write(ref _pendingScans, directoryList.Count);
        foreach (var directory in directoryList)
        {
            var existingPaths = await _imageRepository.GetExistingImagePathsForMediaSourceDirectoryEntityAsync(directory.Id, cancellationToken).ConfigureAwait(false);
            // Track directory on creation
            var capturedDirectory = directory;
            var fileSystemService = new FileSystemService(directory, existingPaths, _settings, _logger,
                onNewSearchCompleted: (count) =>
                {
                    TelemetryService.ProcessingStats.TotalImagesOnDisk += count;
                    TelemetryService.ProcessingStats.TotalImagesDiscovered += count;
                    _folderStatisticsTracker?.AddTotalImagesForDirectory(capturedDirectory.Id, count);
                    Interlocked.Decrement(ref _pendingScans);
                },
                _imageRepository,
                onDeletedFilesSerialized: _onFilesDeleted,
                onInvalidateIds: _onInvalidateIds);
            _fileSystemServices.Add(fileSystemService);
            // Each directory scans on its own task; all of them write into the one shared channel.
            _discoveryTasks.Add(Task.Run(() => fileSystemService.StartMonitoringAsync(_discoveryChannel.Writer, cancellationToken), cancellationToken));
        }

        // Runs until cancellation and does not return while discovery is live, so callers must not
        // wait on it for startup.
        await ResultsProcessorLoop_Batched(cancellationToken, _discoveryChannel.Reader, awaitNewWorkWhenChannelEmpty: true);
    }

    public async Task ResultsProcessorLoop_Batched(CancellationToken cancellationToken, ChannelReader<IPhotoProcessingResult> reader, bool awaitNewWorkWhenChannelEmpty = false)
    {
        // With awaitNewWorkWhenChannelEmpty false the loop drains only what is already queued and
        // exits once the channel is empty.
        while (!cancellationToken.IsCancellationRequested && (reader.Count > 0 || awaitNewWorkWhenChannelEmpty))
        {
            var processingResults = new List<IPhotoProcessingResult>();
            // Blocks for at least one item, then takes whatever else is queued without waiting, up
            // to the configured batch size.
            var first = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            Interlocked.Increment(ref _batchesInFlight);
            try
            {
                processingResults.Add(first);
                for (var i = 1; i < (_configuration?.MinimumBatchProcessingSize_FileSystem ?? 1); i++)
                {
                    if (!reader.TryRead(out var next))
                        break;
                    processingResults.Add(next);
                }

                if (processingResults.Any())
                {
                    // Only discovery results are persisted; other result kinds in the batch are
                    // dropped.
                    var savedImages = await _imageRepository.HandleFileDiscoveredResultAsync(processingResults.OfType<FileDiscoveredResult>().ToList(), cancellationToken).ConfigureAwait(false);
                    if (savedImages.Count > 0)
                    {
                        TelemetryService.UpdateDatabaseStat("TotalMediaItems", savedImages.Count);
                        // Consumers are woken only when rows were actually saved.
                        _newDataSignal?.Set();
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref _batchesInFlight);
            }
        }
    }

    public async Task StopDiscoveryAsync()
    {
        _logger.LogInformation("Stopping file discovery services.");

        // Scanners are disposed but their tasks are not awaited; the task list is just cleared.
        foreach (var service in _fileSystemServices)
        {
            service.Dispose();
        }
        _fileSystemServices.Clear();
        _discoveryTasks.Clear();
        _logger.LogInformation("File discovery services stopped.");
    }
}
