using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SyreTo.Core.Collections;
using SyreTo.Core.Logging;
using SyreTo.Core.Services.Telemetry;

namespace SyreTo.Core.Services.Ingestion.ServiceOrchestrator
{
    /// <summary>
    /// Encapsulates mutable statistics and UI-bound counters and provides thread-safe update helpers.
    /// This decouples pipeline orchestration logic from direct dictionary manipulation and simplifies testing.
    /// </summary>
    public sealed class ServiceStatisticsTracker
    {
        private readonly ILiveGalleryLogger _logger;
        private readonly TimeSpan _throughputWindow;
        private readonly ITelemetryService? _telemetryService;

        /// <summary>
        /// Per-service queue of (time, count) entries inside the throughput window. Each queue is
        /// also the lock that guards that service's entry in _windowTotals.
        /// </summary>
        private readonly ConcurrentDictionary<string, Queue<(DateTime Timestamp, int Count)>> _recentTimestampsPerService = new();
        /// <summary>
        /// Last reported inbound and outbound queue depths, keyed by service type name.
        /// </summary>
        private readonly ConcurrentDictionary<string, (int Inbound, int Outbound)> _channelCounts = new();
        /// <summary>
        /// Running sum of the counts in the matching queue, so the rate needs no re-summing. For
        /// example, entries of 20 and 30 give 50.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _windowTotals = new();

        private double _overallThroughput = 0;
        private int _exifThumbnailsThisSession;
        private int _totalThumbnailsThisSession;
        // Guards read-modify-write and initialization of ResultsProcessedPerService entries.
        private readonly object _countsLock = new();

        // Optional UI dispatcher action injected from higher layer (e.g. DispatcherQueue.TryEnqueue)
        private Action<Action>? _uiDispatcher;

        public int ExifThumbnailsThisSession => _exifThumbnailsThisSession;
        public int TotalThumbnailsThisSession => _totalThumbnailsThisSession;

        /// <summary>
        /// Adds session thumbnail totals. Zero or negative arguments are ignored, so both counters
        /// only ever grow, and Interlocked keeps concurrent batches from losing increments.
        /// </summary>
        public void UpdateThumbnailExifCounts(int exifCount, int totalCount)
        {
            if (exifCount > 0)
            {
                Interlocked.Add(ref _exifThumbnailsThisSession, exifCount);
            }
            if (totalCount > 0)
            {
                Interlocked.Add(ref _totalThumbnailsThisSession, totalCount);
            }
        }

        /// <summary>
        /// Event raised when a service's processed counter is updated.
        /// </summary>
        public event Action<string>? ServiceCountsUpdated;

        /// <summary>
        /// Event raised when a service's throughput rate is updated.
        /// </summary>
        public event Action<string>? ServiceRatesUpdated;

        /// <summary>
        /// Event raised when a service's channel counts are updated.
        /// </summary>
        public event Action<string>? ServiceChannelCountsUpdated;

        /// <summary>
        /// Logical counters for number of results processed per service. Read-only surface for existing consumers.
        /// </summary>
        public ObservableDictionary<string, int> ResultsProcessedPerService { get; } = new(EqualityComparer<string>.Default);

        /// <summary>
        /// Per-service throughput (items per second across configured throughput window).
        /// </summary>
        public ObservableDictionary<string, double> ItemsPerSecondPerService { get; } = new(EqualityComparer<string>.Default);

        /// <summary>
        /// Holds actions raised before a dispatcher is configured, or whose dispatch threw. Only
        /// ConfigureUIDispatcher replays them.
        /// </summary>
        private readonly ConcurrentQueue<Action> _pendingActions = new();

        public ServiceStatisticsTracker(ILiveGalleryLogger logger, TimeSpan? throughputWindow = null, ITelemetryService? telemetryService = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Without a window the rate covers one second, so it equals the count seen in the last
            // second.
            _throughputWindow = throughputWindow ?? TimeSpan.FromSeconds(1);
            _telemetryService = telemetryService;
        }

        /// <summary>
        /// Configure the UI dispatcher hook. This allows the orchestrator to enqueue UI work on the UI thread when available.
        /// Safe to call multiple times; the latest dispatcher wins.
        /// </summary>
        public void ConfigureUIDispatcher(Action<Action> uiDispatcher)
        {
            if (uiDispatcher == null)
                throw new ArgumentNullException(nameof(uiDispatcher));

            _uiDispatcher = (Action action) =>
            {
                uiDispatcher(action);
            };

            // Flush any pending actions accumulated before dispatcher was configured.
            try
            {
                // Each pending action gets one attempt here. One that throws is logged and dropped
                // rather than requeued.
                while (_pendingActions.TryDequeue(out var pending))
                {
                    try
                    {
                        _uiDispatcher(pending);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error flushing pending ServiceStatisticsTracker action");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while flushing pending actions in ConfigureUIDispatcher");
            }
        }

        private void EnqueueOrInvoke(Action action)
        {
            if (action == null)
                return;

            // Read once, so a concurrent ConfigureUIDispatcher cannot swap it between the null
            // check and the call.
            var dispatcher = _uiDispatcher;
            if (dispatcher != null)
            {
                try
                {
                    dispatcher(action);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error invoking action via UI dispatcher");
                    // Kept for replay on the next ConfigureUIDispatcher call. Nothing else retries
                    // it.
                    _pendingActions.Enqueue(action);
                }
            }
            else
            {
                // Queue the action until a UI dispatcher is configured.
                _pendingActions.Enqueue(action);
            }
        }

        /// <summary>
        /// Ensure a service key exists in the statistics collections.
        /// </summary>
        public void EnsureServiceCounterInitialized(string serviceName)
        {
            lock (_countsLock)
            {
                if (!ResultsProcessedPerService.ContainsKey(serviceName))
                {
                    ResultsProcessedPerService[serviceName] = 0;
                    _logger.LogDebug($"[Init] Initialized ResultsProcessedPerService counter for service: {serviceName}");
                }
            }

            if (!ItemsPerSecondPerService.ContainsKey(serviceName))
            {
                ItemsPerSecondPerService[serviceName] = 0d;
                _logger.LogDebug($"[Init] Initialized ItemsPerSecondPerService counter for service: {serviceName}");
            }

            // Existing values are left untouched, so repeated calls do nothing further.
            // UpdateThroughput also creates this queue on demand.
            _recentTimestampsPerService.GetOrAdd(serviceName, _ => new Queue<(DateTime, int)>());
        }

        /// <summary>
        /// Thread-safe increment to the number of results processed for a service.
        /// Updates ObservableDictionary item directly so UI bindings refresh.
        /// </summary>
        public void UpdateServiceCounts(string serviceName, int delta)
        {
            // Defensive fallback: ensure the dictionary contains an entry for the service
            // so UI bindings will find the key.
            int updatedValue;
            lock (_countsLock)
            {
                if (!ResultsProcessedPerService.ContainsKey(serviceName))
                {
                    EnsureServiceCounterInitialized(serviceName);
                }

                // Update UI-bound dictionary directly
                ResultsProcessedPerService[serviceName] += delta;
                updatedValue = ResultsProcessedPerService[serviceName];
            }

            _logger.LogDebug($"[ProcessedCount] Service: {serviceName}, Count: {updatedValue}");

            // Update telemetry service if available, using delta changes
            if (_telemetryService != null)
            {
                // Telemetry receives the delta, not the new total, so it keeps its own running
                // sum.
                _telemetryService.UpdateProcessingStat("TotalImagesProcessedThisSession", delta);
                _telemetryService.UpdateServiceProcessedCount(serviceName, delta);
            }

            // The rate uses the same delta, so a batch of 50 counts as 50 items at a single
            // timestamp.
            UpdateThroughput(serviceName, delta);

            // Notify observers that this service's counts changed. Keep notification defensive.
            try
            {
                // Only the notification goes through the dispatcher. The dictionary write above
                // runs on the calling thread, while the handler runs wherever the dispatcher sends
                // it, or later if it is queued.
                EnqueueOrInvoke(() => ServiceCountsUpdated?.Invoke(serviceName));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error invoking ServiceCountsUpdated");
            }
        }

        private void UpdateThroughput(string serviceName, int itemCount)
        {
            // Created here too, so a service never passed to EnsureServiceCounterInitialized still
            // gets a rate.
            var _timestamps = _recentTimestampsPerService.GetOrAdd(serviceName, _ => new Queue<(DateTime, int)>());
            var now = DateTime.UtcNow;

            // For example, with a 10 s window and entries summing to 50 still inside it, newRate
            // is 5.0 items/sec.
            double newRate;
            // The window total is read and written under this lock so the queue and its sum stay
            // in step.
            lock (_timestamps)
            {
                // Get or initialize window total
                var windowTotal = _windowTotals.GetOrAdd(serviceName, 0) + itemCount;

                // Add new entry
                _timestamps.Enqueue((now, itemCount));

                // Remove expired entries and adjust window total
                while (_timestamps.Count > 0 && now - _timestamps.Peek().Timestamp > _throughputWindow)
                {
                    // Only entries strictly older than the window are removed; one exactly the
                    // window's age still counts.
                    var expired = _timestamps.Dequeue();
                    windowTotal -= expired.Count;
                }

                // Update window total
                _windowTotals[serviceName] = windowTotal;

                // Calculate current rate
                newRate = _throughputWindow.TotalSeconds > 0
                    ? windowTotal / _throughputWindow.TotalSeconds
                    : 0d;
            }

            // Update per-service rate
            var previousRate = ItemsPerSecondPerService.TryGetValue(serviceName, out var existingRate) ? existingRate : 0d;
            // The rate is recomputed only when counts arrive, so an idle service keeps its last
            // rate until ResetAllServiceThroughput.
            ItemsPerSecondPerService[serviceName] = newRate;

            // Update overall throughput by calculating delta
            _overallThroughput += (newRate - previousRate);

            _logger.LogDebug($"[Throughput] Service: {serviceName}, Items/sec: {newRate:F2}");

            // Update telemetry with overall throughput
            if (_telemetryService != null)
            {
                // _overallThroughput is the sum of per-service rates, kept by adding each change.
                // A service going from 3.0 to 5.0 adds 2.0.
                _telemetryService.ProcessingStats.OverallThroughputImagesPerSecond = _overallThroughput;
                _logger.LogDebug($"[Throughput] Overall: {_overallThroughput:F2} items/sec");
            }

            // Notify observers that this service's throughput rate changed
            try
            {
                EnqueueOrInvoke(() => ServiceRatesUpdated?.Invoke(serviceName));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error invoking ServiceRatesUpdated");
            }
        }

        /// <summary>
        /// Update the channel counts for all services.
        /// </summary>
        public void UpdateChannelCounts(IReadOnlyCollection<ServiceChannels> channels)
        {
            foreach (var sc in channels)
            {
                // Keyed by runtime type name, so two services of the same type share one entry and
                // the last one written wins.
                var serviceName = sc.Service.GetType().Name;
                // ChannelReader.Count throws NotSupportedException for channels that cannot report
                // a count.
                var inboundCount = sc.Inbound.Reader.Count;
                var outboundCount = sc.Outbound.Reader.Count;
                _channelCounts[serviceName] = (inboundCount, outboundCount);

                try
                {
                    // One notification per service. serviceName is a per-iteration variable, so
                    // each closure sees its own name.
                    EnqueueOrInvoke(() => ServiceChannelCountsUpdated?.Invoke(serviceName));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error invoking ServiceChannelCountsUpdated");
                }
            }

            _logger.LogDebug($"[ChannelCounts] Updated channel counts for {channels.Count} services");
        }

        /// <summary>
        /// Get the current channel counts for a service.
        /// </summary>
        public bool TryGetChannelCounts(string serviceName, out int inboundCount, out int outboundCount)
        {
            if (_channelCounts.TryGetValue(serviceName, out var counts))
            {
                inboundCount = counts.Inbound;
                outboundCount = counts.Outbound;
                return true;
            }

            // Zeros with false mean no counts were ever reported under this name.
            inboundCount = 0;
            outboundCount = 0;
            return false;
        }

        /// <summary>
        /// Reset throughput for all services (set each service rate to zero).
        /// </summary>
        public void ResetAllServiceThroughput()
        {
            // Keys are copied first because the loop writes back into the dictionary. Only
            // services that already hold a rate are reset, and no rate events are raised.
            foreach (var svc in ItemsPerSecondPerService.Keys.ToList())
            {
                ItemsPerSecondPerService[svc] = 0d;
                if (_recentTimestampsPerService.TryGetValue(svc, out var timestamps))
                {
                    lock (timestamps)
                    {
                        timestamps.Clear();
                        // Zeroed under the queue's lock so a concurrent UpdateThroughput cannot
                        // pair old entries with a zero total.
                        _windowTotals[svc] = 0;
                    }
                }
            }

            // Reset overall throughput
            _overallThroughput = 0;

            // Reset telemetry throughput if available
            if (_telemetryService != null)
            {
                _telemetryService.ProcessingStats.OverallThroughputImagesPerSecond = 0;
            }
        }

        /// <summary>
        /// Reset session counts for all services.
        /// </summary>
        public void ResetSessionCounts()
        {
            // Only per-service counts are zeroed. Thumbnail totals, telemetry and window data are
            // left as they are, and no events fire.
            foreach (var svc in ResultsProcessedPerService.Keys.ToList())
            {
                ResultsProcessedPerService[svc] = 0;
            }
        }

        /// <summary>
        /// Diagnostic method to verify statistics setup.
        /// </summary>
        public void VerifyStatisticsSetup()
        {
            _logger.LogInformation($"[Statistics Diagnostic] ResultsProcessedPerService has {ResultsProcessedPerService.Count} services");
            _logger.LogInformation($"[Statistics Diagnostic] ItemsPerSecondPerService has {ItemsPerSecondPerService.Count} services");

            foreach (var kvp in ResultsProcessedPerService)
            {
                _logger.LogDebug($"[Statistics] Service: {kvp.Key}, ProcessedCount: {kvp.Value}");
            }

            foreach (var kvp in ItemsPerSecondPerService)
            {
                _logger.LogDebug($"[Statistics] Service: {kvp.Key}, ItemsPerSecond: {kvp.Value:F2}");
            }
        }
    }
}
