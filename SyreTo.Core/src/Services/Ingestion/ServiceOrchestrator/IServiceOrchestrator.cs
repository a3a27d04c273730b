using SyreTo.Core.Models;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator.Configuration;

namespace SyreTo.Core.Services.Ingestion.ServiceOrchestrator;

/// <summary>
/// Runs the ingestion pipeline: folder discovery, then the processing stages, with progress
/// snapshots for its clients.
/// </summary>
public interface IServiceOrchestrator : IAsyncDisposable
{
    ProcessingState ProcessingState { get; }
    ProcessingPriority CurrentPriority { get; }
    OrchestratorConfiguration Configuration { get; }

    event EventHandler<ProgressSnapshotEventArgs>? ProgressUpdated;
    event EventHandler<ThumbnailBatchCompletedEventArgs>? ThumbnailBatchCompleted;
    /// <summary>Raised once a run started with autoCompleteIngestion finds no work left.</summary>
    event EventHandler? AllWorkCompleted;

    Task InitializeStatisticsAsync(CancellationToken cancellationToken = default);
    /// <summary>Runs one ingestion pass; returns when it is stopped, cancelled or (with autoCompleteIngestion) done.</summary>
    Task StartAllAsync(CancellationToken cancellationToken, bool autoCompleteIngestion = false);
    Task StopAllAsync();
    Task SetProcessingPriorityAsync(ProcessingPriority priority);
    ProgressSnapshot CreateProgressSnapshot();
}

public interface IFileDiscoveryService
{
    System.Threading.Channels.ChannelReader<Interfaces.IPhotoProcessingResult> DiscoveryResults { get; }
    Task StartAllAsync(IEnumerable<MediaSourceDirectoryEntity> directories, CancellationToken cancellationToken);
    Task ResultsProcessorLoop_Batched(CancellationToken cancellationToken, System.Threading.Channels.ChannelReader<Interfaces.IPhotoProcessingResult> reader, bool awaitNewWorkWhenChannelEmpty = false);
    Task StopDiscoveryAsync();
}

/// <summary>The state of the pipeline at one moment.</summary>
public sealed class ProgressSnapshot
{
    public ProcessingState State { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public DateTime? ProcessingStartTime { get; init; }
    public int TotalImageCount { get; init; }
    public int TotalImagesOnDisk { get; init; }
    public int TotalImagesProcessedThisSession { get; init; }
    public int TotalMediaSourceDirectoriesCount { get; init; }
    public double OverallThroughputImagesPerSecond { get; init; }
    public IReadOnlyDictionary<string, int> ServiceProcessedCounts { get; init; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<ServiceProgress> Services { get; init; } = [];
    public IReadOnlyList<FolderProcessingProgress>? FolderProgress { get; init; }
}

public sealed class ProgressSnapshotEventArgs : EventArgs
{
    public required ProgressSnapshot Snapshot { get; init; }
}
