using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SyreTo.Core.Services.Ingestion;
namespace SyreTo.Core.Services.Telemetry.Models
{
    /// <summary>
    /// Captures processing system metrics: discovery, queue, throughput, and session state.
    /// Essential for understanding ServiceOrchestrator behavior and providing UI progress updates.
    /// </summary>
    public sealed class
        ProcessingStats : IStatsModel, System.ComponentModel.INotifyPropertyChanged
    {
        private SyreTo.Core.Services.Ingestion.ServiceOrchestrator.ProcessingState _processingState;
        private int _totalImagesDiscovered;
        private int _totalImagesOnDisk;
        private int _mediaSourceDirectoriesConfigured;
        private int _totalImagesProcessedThisSession;
        private double _overallThroughputImagesPerSecond;
        /// <summary>
        /// Keys compare case-insensitively, so "Faces" and "faces" share one counter. This
        /// dictionary is also the lock object for every write to it.
        /// </summary>
        private readonly Dictionary<string, int> _serviceProcessedCounts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Callers get a read-only wrapper over the live dictionary rather than a copy. They see
        /// later updates but cannot write.
        /// </summary>
        private readonly IReadOnlyDictionary<string, int> _serviceProcessedCountsView;
        private DateTime? _processingStartTime;
        private DateTime? _processingEndTime;
        private TimeSpan _totalProcessingTime;
        /// <summary>
        /// Kept in UTC. Only UpdateServiceProcessedCount, ReplaceServiceProcessedCounts and
        /// UpdateStatistic move it; plain property sets do not.
        /// </summary>
        private DateTime _snapshotTimestamp;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;


        /// <summary>
        /// Constructor initializes collections to prevent null reference exceptions.
        /// </summary>
        public ProcessingStats()
        {
            _snapshotTimestamp = DateTime.UtcNow;
            // Starts as Stopped, so IsProcessing is false and EstimatedTimeRemaining is null until
            // the state is set.
            _processingState = SyreTo.Core.Services.Ingestion.ServiceOrchestrator.ProcessingState.Stopped;
            // Built once over the same dictionary, so ServiceProcessedCounts always returns this
            // one instance.
            _serviceProcessedCountsView = new ReadOnlyDictionary<string, int>(_serviceProcessedCounts);
        }

        /// <summary>
        /// Current state of the ServiceOrchestrator processing pipeline.
        /// 
        /// Interpretation:
        /// - Running: Actively discovering and processing media
        /// - Paused: Processing suspended, can be resumed
        /// - Stopped: Idle, no active work
        /// </summary>
        public SyreTo.Core.Services.Ingestion.ServiceOrchestrator.ProcessingState ProcessingState { get => _processingState; set => SetField(ref _processingState, value); }

        /// <summary>
        /// Total media items discovered during scanning.
        /// </summary>
        public int TotalImagesDiscovered { get => _totalImagesDiscovered; set => SetField(ref _totalImagesDiscovered, value); }

        /// <summary>
        /// Total images on disk across the configured media source directories.
        /// Used as the denominator for completion and remaining-time calculations.
        /// </summary>
        public int TotalImagesOnDisk { get => _totalImagesOnDisk; set => SetField(ref _totalImagesOnDisk, value); }

        /// <summary>
        /// Number of configured media source directories.
        /// </summary>
        public int MediaSourceDirectoriesConfigured { get => _mediaSourceDirectoriesConfigured; set => SetField(ref _mediaSourceDirectoriesConfigured, value); }

        /// <summary>
        /// Images that completed processing in this app session.
        /// </summary>
        public int TotalImagesProcessedThisSession { get => _totalImagesProcessedThisSession; set => SetField(ref _totalImagesProcessedThisSession, value); }

        /// <summary>
        /// Overall processing throughput across all services (images/second).
        /// Used for time estimation: ETA = remaining images / throughput.
        /// </summary>
        public double OverallThroughputImagesPerSecond { get => _overallThroughputImagesPerSecond; set => SetField(ref _overallThroughputImagesPerSecond, value); }

        /// <summary>
        /// Count of images processed per service, keyed by service name (case-insensitive).
        /// </summary>
        public IReadOnlyDictionary<string, int> ServiceProcessedCounts => _serviceProcessedCountsView;

        /// <summary>
        /// Timestamp when processing session began.
        /// </summary>
        public DateTime? ProcessingStartTime { get => _processingStartTime; set => SetField(ref _processingStartTime, value); }

        /// <summary>
        /// Timestamp when processing session ended; null while still running.
        /// </summary>
        public DateTime? ProcessingEndTime { get => _processingEndTime; set => SetField(ref _processingEndTime, value); }

        /// <summary>
        /// Cumulative processing duration.
        /// </summary>
        public TimeSpan TotalProcessingTime { get => _totalProcessingTime; set => SetField(ref _totalProcessingTime, value); }

        /// <summary>
        /// Timestamp when this stats snapshot was captured.
        /// Enables comparison: "Stats from 30 seconds ago" vs "current state".
        /// Critical for logging and debugging state transitions.
        /// </summary>
        public DateTime SnapshotTimestamp { get => _snapshotTimestamp; private set => SetField(ref _snapshotTimestamp, value); }

        public void UpdateServiceProcessedCount(string serviceName, int delta)
        {
            // Null, empty or whitespace names throw before the lock is taken, leaving the counts
            // and the timestamp unchanged.
            ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
            lock (_serviceProcessedCounts)
            {
                // A missing key leaves currentCount at 0, so the first delta creates the entry.
                // Negative deltas are applied as given. Example: an absent key with delta 5
                // becomes 5, then delta -2 makes it 3.
                _serviceProcessedCounts.TryGetValue(serviceName, out var currentCount);
                _serviceProcessedCounts[serviceName] = currentCount + delta;
            }

            // The ServiceProcessedCounts reference never changes, so this event is the only signal
            // that its contents did. It fires after the lock is released, so handlers run without
            // it held.
            OnPropertyChanged(nameof(ServiceProcessedCounts));
            SnapshotTimestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// A null argument just empties the counts.
        /// </summary>
        public void ReplaceServiceProcessedCounts(IReadOnlyDictionary<string, int>? counts)
        {
            lock (_serviceProcessedCounts)
            {
                // Clearing first means keys missing from the new set disappear rather than keep
                // old values. Incoming keys that differ only in case collapse into one entry, and
                // the last one enumerated wins.
                _serviceProcessedCounts.Clear();
                if (counts is not null)
                {
                    foreach (var entry in counts)
                    {
                        _serviceProcessedCounts[entry.Key] = entry.Value;
                    }
                }
            }

            OnPropertyChanged(nameof(ServiceProcessedCounts));
            SnapshotTimestamp = DateTime.UtcNow;
        }

        // ================================================================
        // Computed Properties (not stored, calculated on-demand)
        // ================================================================

        /// <summary>
        /// Returns true if ProcessingState == Running OR ProcessingState == Started.
        /// </summary>
        public bool IsProcessing =>
            this.ProcessingState == SyreTo.Core.Services.Ingestion.ServiceOrchestrator.ProcessingState.Running ||
            this.ProcessingState == SyreTo.Core.Services.Ingestion.ServiceOrchestrator.ProcessingState.Started;

           /// <summary>
           /// Progress percentage based on images processed this session vs. images on disk.
           /// Formula: TotalImagesProcessedThisSession / TotalImagesOnDisk × 100
           /// Returns 0 when TotalImagesOnDisk is not positive.
           /// </summary>
        public double ProcessingCompletionPercentage =>
            TotalImagesOnDisk <= 0 ? 0 : (double)TotalImagesProcessedThisSession / TotalImagesOnDisk * 100;


        /// <summary>
        /// Estimated time remaining to complete processing.
        /// Calculated from: remaining work / current throughput.
        /// 
        /// Returns null if not processing, throughput is not positive or no images are on disk;
        /// returns TimeSpan.Zero if all images are already processed.
        /// 
        /// Example at 15 img/sec with 10,000 images remaining:
        ///   10,000 / 15 = 667 seconds ≈ 11 minutes
        /// </summary>
        public TimeSpan? EstimatedTimeRemaining
        {
            get
            {
                // Zero or negative throughput and a non-positive disk count both return null,
                // which also rules out division by zero.
                if (!IsProcessing || OverallThroughputImagesPerSecond <= 0 || TotalImagesOnDisk <= 0)
                    return null;
                var remainingImages = TotalImagesOnDisk - TotalImagesProcessedThisSession;
                // When the processed count meets or exceeds the disk total, the result is zero
                // rather than a negative span.
                if (remainingImages <= 0)
                    return TimeSpan.Zero;
                // Example: 500 on disk, 200 processed and 10 img/s gives 300 / 10 = 30 seconds.
                return TimeSpan.FromSeconds(remainingImages / OverallThroughputImagesPerSecond);
            }
        }

        /// <summary>
        ///           Elapsed time since processing session began.
        ///           Uses ProcessingStartTime to ProcessingEndTime (or current time if still running).
        ///           Null if the session hasn't started yet (ProcessingStartTime == null).
        ///
        ///           Used for display: "Processing elapsed: 1h 23m 45s"
        /// </summary>
        public TimeSpan? ElapsedTime
        {
            get
            {
                if (ProcessingStartTime == null)
                    return null;

                // UtcNow is the fallback, so start and end are expected in UTC, because DateTime
                // subtraction ignores Kind. While running, the value grows on every read, but no
                // event fires for elapsed time alone.
                var endTime = ProcessingEndTime ?? DateTime.UtcNow;
                return endTime - ProcessingStartTime.Value;
            }
        }


        /// <summary>
        /// Completes synchronously and reloads nothing. State changes only through the setters and
        /// update methods.
        /// </summary>
        public Task RefreshAsync(CancellationToken cancellationToken = default) =>
            Task.CompletedTask;
        // ================================================================
        // PropertyChanged Infrastructure
        // ================================================================

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(
                this,
                new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises only the given name. Unlike the setters, it triggers no dependent notifications.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Unchanged values raise nothing. The field is assigned before events fire, so handlers
        /// read the new value, and dependent events follow the direct one.
        /// </summary>
        private bool SetField<T>(
            ref T field,
            T value,
            [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            NotifyComputedProperties(propertyName);
            return true;
        }

        /// <summary>
        /// Computed properties raise events only through this map. A new derived property, or a new
        /// input to one, needs a case here or bindings go stale.
        /// </summary>
        private void NotifyComputedProperties(string? changedProperty)
        {
            switch (changedProperty)
            {
                case nameof(ProcessingState):
                    OnPropertyChanged(nameof(IsProcessing));
                    break;

                // Both counts feed the completion percentage and the remaining-time estimate.
                case nameof(TotalImagesProcessedThisSession):
                case nameof(TotalImagesOnDisk):
                    OnPropertyChanged(nameof(ProcessingCompletionPercentage));
                    OnPropertyChanged(nameof(EstimatedTimeRemaining));
                    break;

                case nameof(OverallThroughputImagesPerSecond):
                    OnPropertyChanged(nameof(EstimatedTimeRemaining));
                    break;

                case nameof(ProcessingStartTime):
                case nameof(ProcessingEndTime):
                    OnPropertyChanged(nameof(ElapsedTime));
                    break;
            }
        }


        // Applies a delta to the named counter and refreshes the snapshot timestamp.
        public void UpdateStatistic(string statisticName, int delta)
        {
            // === Media properties ===
            if (statisticName == nameof(TotalImagesDiscovered)) TotalImagesDiscovered += delta;
            else if (statisticName == nameof(TotalImagesOnDisk)) TotalImagesOnDisk += delta;
            else if (statisticName == nameof(MediaSourceDirectoriesConfigured)) MediaSourceDirectoriesConfigured += delta;
            else if (statisticName == nameof(TotalImagesProcessedThisSession)) TotalImagesProcessedThisSession += delta;

            // === Service-specific ===
            else if (statisticName == nameof(ServiceProcessedCounts))
                throw new InvalidOperationException("Use UpdateServiceProcessedCount for service-specific counters.");

            // === Metadata ===
            SnapshotTimestamp = DateTime.UtcNow;
        }


    }
}
