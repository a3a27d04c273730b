/*
 * Produces OrchestratorConfiguration objects in two ways. The instance builder keeps six tuning
 * values in fields with defaults. With methods overwrite single values, preset methods overwrite
 * several at once, and Build copies all six into a new configuration and calls its Validate. The
 * static ForPriority instead returns a fresh configuration with only the worker counts and the
 * poller interval set, bypassing the builder fields and Validate. Calls on one builder apply in
 * order, and the last write to a field wins.
 */
using SyreTo.Core.Models;

namespace SyreTo.Core.Services.Ingestion.ServiceOrchestrator.Configuration;

/// <summary>
/// Fluent builder for creating OrchestratorConfiguration with method chaining.
/// Simplifies configuration setup with reasonable defaults and validation.
/// </summary>
public sealed class OrchestratorConfigurationBuilder
{
    /// <summary>
    /// Defaults used when neither a With method nor a preset sets the value.
    /// </summary>
    private int _minimumBatchProcessingSize = 100;
    private int _batchProcessingSize = 1000;
    private TimeSpan _databasePollerInterval = TimeSpan.FromSeconds(1);
    private int _inboundChannelCapacity = 1000;
    private int _outboundChannelCapacity = 1000;
    private TimeSpan _throughputWindow = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Each With method checks its value only on its own. For example, a minimum of 2000 with a
    /// batch size of 1000 passes here, and the builder does not compare the two before Build runs
    /// Validate.
    /// </summary>
    public OrchestratorConfigurationBuilder WithMinimumBatchProcessingSize(int size)
    {
        if (size <= 0)
        {
            throw new ArgumentException("Minimum batch processing size must be positive", nameof(size));
        }
        _minimumBatchProcessingSize = size;
        return this;
    }

    public OrchestratorConfigurationBuilder WithBatchProcessingSize(int size)
    {
        if (size <= 0)
        {
            throw new ArgumentException("Batch processing size must be positive", nameof(size));
        }
        _batchProcessingSize = size;
        return this;
    }

    public OrchestratorConfigurationBuilder WithDatabasePollerInterval(TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero)
        {
            throw new ArgumentException("Database poller interval must be positive", nameof(interval));
        }
        _databasePollerInterval = interval;
        return this;
    }

    public OrchestratorConfigurationBuilder WithInboundChannelCapacity(int capacity)
    {
        if (capacity <= 0)
        {
            throw new ArgumentException("Inbound channel capacity must be positive", nameof(capacity));
        }
        _inboundChannelCapacity = capacity;
        return this;
    }

    public OrchestratorConfigurationBuilder WithOutboundChannelCapacity(int capacity)
    {
        if (capacity <= 0)
        {
            throw new ArgumentException("Outbound channel capacity must be positive", nameof(capacity));
        }
        _outboundChannelCapacity = capacity;
        return this;
    }

    public OrchestratorConfigurationBuilder WithThroughputWindow(TimeSpan window)
    {
        if (window <= TimeSpan.Zero)
        {
            throw new ArgumentException("Throughput window must be positive", nameof(window));
        }
        _throughputWindow = window;
        return this;
    }

    /// <summary>
    /// Configure for high-throughput scenarios with large batches and channel capacity.
    /// </summary>
    public OrchestratorConfigurationBuilder ForHighThroughput()
    {
        // Presets assign fields directly, without the positive-value checks, and override earlier
        // calls. For example, WithBatchProcessingSize(2000).ForHighThroughput() ends at 5000,
        // while ForHighThroughput().WithBatchProcessingSize(2000) ends at 2000.
        _batchProcessingSize = 5000;
        _minimumBatchProcessingSize = 500;
        _inboundChannelCapacity = 5000;
        _outboundChannelCapacity = 5000;
        return this;
    }

    /// <summary>
    /// Configure for low-resource environments with smaller batches.
    /// </summary>
    public OrchestratorConfigurationBuilder ForLowResources()
    {
        _batchProcessingSize = 250;
        _minimumBatchProcessingSize = 25;
        _inboundChannelCapacity = 250;
        _outboundChannelCapacity = 250;
        return this;
    }

    /// <summary>
    /// Configure for real-time updates with frequent polling.
    /// </summary>
    public OrchestratorConfigurationBuilder ForRealTimeUpdates()
    {
        // Leaves both channel capacities as they were. Called after ForHighThroughput, it keeps
        // capacities of 5000 while the batch sizes drop to 100 and 10.
        _databasePollerInterval = TimeSpan.FromMilliseconds(500);
        _batchProcessingSize = 100;
        _minimumBatchProcessingSize = 10;
        _throughputWindow = TimeSpan.FromSeconds(5);
        return this;
    }

    public OrchestratorConfiguration Build()
    {
        // Worker counts are not set here, so a built configuration gets whatever
        // FaceDetectionWorkerCount and MetaDataWorkerCount the configuration type starts with.
        var config = new OrchestratorConfiguration
        {
            MinimumBatchProcessingSize = _minimumBatchProcessingSize,
            BatchProcessingSize = _batchProcessingSize,
            DatabasePollerInterval = _databasePollerInterval,
            InboundChannelCapacity = _inboundChannelCapacity,
            OutboundChannelCapacity = _outboundChannelCapacity,
            ThroughputWindow = _throughputWindow
        };

        // Runs on every Build, so a failing configuration surfaces here rather than later. The
        // builder keeps its fields, so repeated Build calls return separate instances with equal
        // values.
        config.Validate();
        return config;
    }

    /// <summary>
    /// Preset configurations for common scenarios.
    /// </summary>
    public static OrchestratorConfiguration ForPriority(ProcessingPriority priority) =>
        priority switch
        {
            ProcessingPriority.High => BuildHighPriority(),
            ProcessingPriority.Medium => BuildMediumPriority(),
            ProcessingPriority.Low => BuildLowPriority(),
            _ => BuildMediumPriority()
        };

    /// <summary>
    /// Each preset call creates a new instance. Properties other than these three keep the
    /// configuration type's own initial values, and unlike Build, Validate is not called. Any
    /// priority outside High, Medium and Low, such as a cast integer, maps to the medium preset.
    /// </summary>
    private static OrchestratorConfiguration BuildHighPriority() =>
        new()
        {
            FaceDetectionWorkerCount = 2,
            MetaDataWorkerCount = 4,
            DatabasePollerInterval = TimeSpan.FromMilliseconds(500),
        };

    private static OrchestratorConfiguration BuildMediumPriority() =>
        new()
        {
            FaceDetectionWorkerCount = 1,
            MetaDataWorkerCount = 2,
            DatabasePollerInterval = TimeSpan.FromSeconds(1),
        };

    private static OrchestratorConfiguration BuildLowPriority() =>
        new()
        {
            FaceDetectionWorkerCount = 1,
            MetaDataWorkerCount = 1,
            DatabasePollerInterval = TimeSpan.FromSeconds(2),
        };
}
