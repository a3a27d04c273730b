/*
 * StartAllAsync uses a one-slot semaphore so runs never overlap, then hands control to RunAsync.
 * RunAsync loads folders and stages, starts every stage through StartStage, starts discovery on a
 * background task, and loops in PollAsync until cancelled or, in auto-complete mode, idle. Each
 * poll calls DispatchNewWorkAsync, which queries the database with a stage's predicate narrowed to
 * ids not yet queued in this run. The poller and the relay tasks share StageCounters, whose
 * dispatched and produced totals tell the poller when work is still in flight. Progress goes out
 * through ProgressUpdated as snapshots built by CreateProgressSnapshot.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Threading.Channels;
using SyreTo.Core.Configuration;
using SyreTo.Core.DataBase;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator.Configuration;
using SyreTo.Core.Services.Telemetry;
using SyreTo.Core.Utils;
using SyreTo.Core.ViewModels;

namespace SyreTo.Core.Services.Ingestion.ServiceOrchestrator;

/// <summary>
/// Owns one ingestion run at a time. FileDiscoveryService records new files; a database poller
/// feeds each stage's inbound channel with the images its WorkFilterPredicate selects; the stage
/// workers write results to the outbound channel, and ResultHandlerCoordinator saves them and wakes
/// the poller, so later stages see the rows earlier stages wrote.
/// </summary>
public sealed class ServiceOrchestrator : IServiceOrchestrator
{
    private readonly IImageRepository _imageRepository;
    private readonly LiveGallerySettings _settings;
    private readonly ILiveGalleryLogger _logger;
    private readonly ITelemetryService _telemetryService;
    /// <summary>
    /// Shared with the result coordinator and discovery. Setting it wakes the poller at once
    /// instead of after the full poll interval.
    /// </summary>
    private readonly AsyncAutoResetEvent _databasePollerTrigger = new();
    /// <summary>
    /// One slot, held for the whole of a run.
    /// </summary>
    private readonly SemaphoreSlim _runLock = new(1, 1);
    /// <summary>
    /// Rebuilt by RunAsync and copied by PollAsync, so every access takes a lock on the list.
    /// </summary>
    private readonly List<ServiceChannels> _channels = [];
    /// <summary>
    /// Keyed by stage type name and cleared at the start of each run.
    /// </summary>
    private readonly ConcurrentDictionary<string, StageCounters> _counters = new();

    /// <summary>
    /// Replaced at the start of each run, so snapshots show the current run's folders.
    /// </summary>
    private FolderStatisticsTracker _folderStatisticsTracker;
    /// <summary>
    /// Set only while a run is active. StopAllAsync cancels the run through it.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Starts out completed, so StopAllAsync returns at once when no run has been started.
    /// </summary>
    private Task _runTask = Task.CompletedTask;
    private DateTime? _processingStartTime;
    /// <summary>
    /// MinValue means the first poll does not count as just after a saved batch.
    /// </summary>
    private DateTime _lastBatchSavedUtc = DateTime.MinValue;
    private int _mediaSourceDirectoriesCount;
    /// <summary>
    /// Volatile because the poll loop, event handlers and callers all read it.
    /// </summary>
    private volatile ProcessingState _processingState = ProcessingState.Stopped;

    public ServiceOrchestrator(
        IImageRepository imageRepository,
        LiveGallerySettings settings,
        ILiveGalleryLogger logger,
        ITelemetryService telemetryService,
        OrchestratorConfiguration? configuration = null)
    {
        _imageRepository = imageRepository ?? throw new ArgumentNullException(nameof(imageRepository));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
        CurrentPriority = settings.BackgroundProcessingPriority;
        // Without an explicit configuration, the one for the saved priority is built.
        Configuration = configuration ?? OrchestratorConfigurationBuilder.ForPriority(CurrentPriority);
        // The coordinator already reports saved counts to telemetry, so the tracker gets none.
        StatisticsTracker = new ServiceStatisticsTracker(logger, Configuration.ThroughputWindow);
        _folderStatisticsTracker = new FolderStatisticsTracker(logger);
    }

    public event EventHandler<ProgressSnapshotEventArgs>? ProgressUpdated;
    public event EventHandler<ThumbnailBatchCompletedEventArgs>? ThumbnailBatchCompleted;
    public event EventHandler? AllWorkCompleted;

    public ProcessingState ProcessingState => _processingState;
    public ProcessingPriority CurrentPriority { get; private set; }
    public OrchestratorConfiguration Configuration { get; private set; }
    public ServiceStatisticsTracker StatisticsTracker { get; }
    public ServiceOrchestratorViewModel ViewModel { get; } = new();
    /// <summary>Successful results per stage stored before this session; null until loaded.</summary>
    public Dictionary<string, int>? InitialServiceCounts { get; private set; }

    /// <summary>
    /// Loads stored totals and folder statistics, so snapshots show numbers before any run.
    /// RunAsync reloads them when a run starts.
    /// </summary>
    public async Task InitializeStatisticsAsync(CancellationToken cancellationToken = default)
    {
        InitialServiceCounts = await _imageRepository.GetProcessingServiceTotalsAsync(cancellationToken).ConfigureAwait(false);
        var directories = await _imageRepository.GetMediaSourceDirectoriesAsync(cancellationToken).ConfigureAwait(false);
        _mediaSourceDirectoriesCount = directories.Count;
        var folderStatistics = await _imageRepository.GetFolderStatisticsAsync(cancellationToken).ConfigureAwait(false);
        await _folderStatisticsTracker.InitializeFromDatabaseAsync(folderStatistics, directories).ConfigureAwait(false);
    }

    public async Task StartAllAsync(CancellationToken cancellationToken, bool autoCompleteIngestion = false)
    {
        // A zero timeout makes this non-blocking, so a second start during a run logs and returns
        // instead of waiting.
        if (!await _runLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            _logger.LogWarning("[ServiceOrchestrator] A run is already in progress; start ignored.");
            return;
        }

        // Asynchronous continuations stop a StopAllAsync awaiting this task from running inline
        // inside the finally block before the lock is released.
        var runCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Set before the run begins, so StopAllAsync always waits for this run.
        _runTask = runCompletion.Task;
        try
        {
            // Linked, so both the caller's token and StopAllAsync end the run.
            using var runCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _runCts = runCts;
            await RunAsync(runCts.Token, autoCompleteIngestion).ConfigureAwait(false);
        }
        finally
        {
            _runCts = null;
            // Completed before the lock is released, so StopAllAsync returns before another run
            // can replace _runTask.
            runCompletion.TrySetResult();
            _runLock.Release();
        }
    }

    /// <summary>
    /// Stages are started before discovery, so their channels exist when discovery or the poller
    /// first wakes. The finally block always cancels the run token, then waits for discovery and
    /// the stage tasks before choosing the final state.
    /// </summary>
    private async Task RunAsync(CancellationToken token, bool autoCompleteIngestion)
    {
        SetState(ProcessingState.Starting);
        _processingStartTime = DateTime.UtcNow;
        _telemetryService.ProcessingStats.ProcessingStartTime = _processingStartTime;
        _telemetryService.ProcessingStats.TotalImagesOnDisk = 0;
        _telemetryService.ProcessingStats.TotalImagesDiscovered = 0;
        StatisticsTracker.ResetSessionCounts();
        StatisticsTracker.ResetAllServiceThroughput();
        // Clears the dispatched and produced totals and every stage's queued ids, so images
        // already queued in an earlier run can be queued again.
        _counters.Clear();

        // Kept separate from the run token and cancelled only when the stages overrun the grace
        // period.
        using var drainCts = new CancellationTokenSource();
        var workerTasks = new List<Task>();
        FileDiscoveryService? discovery = null;
        Task discoveryTask = Task.CompletedTask;
        try
        {
            var directories = await _imageRepository.GetMediaSourceDirectoriesAsync(token).ConfigureAwait(false);
            _mediaSourceDirectoriesCount = directories.Count;
            InitialServiceCounts = await _imageRepository.GetProcessingServiceTotalsAsync(token).ConfigureAwait(false);

            // Folder totals come from this run's scan; stored processed counts are kept.
            _folderStatisticsTracker = new FolderStatisticsTracker(_logger);
            var folderStatistics = await _imageRepository.GetFolderStatisticsAsync(token).ConfigureAwait(false);
            // Zeroing these lets this run's scan rebuild the folder totals.
            folderStatistics.ForEach(stat => stat.TotalImagesInFolder = 0);
            await _folderStatisticsTracker.InitializeFromDatabaseAsync(folderStatistics, directories).ConfigureAwait(false);

            var services = PhotoProcessingService_Provider.GetAll_IPhotoProcessingService(_imageRepository, _settings, _logger, token);
            // The database stage list is synced before any stage starts.
            await _imageRepository.SyncImageProcessingServicesAsync(services, token).ConfigureAwait(false);

            var coordinator = new ResultHandlerCoordinator(_imageRepository, _logger, StatisticsTracker, Configuration,
                _databasePollerTrigger, this, _folderStatisticsTracker, _telemetryService);

            lock (_channels)
            {
                _channels.Clear();
            }
            // Only services derived from PhotoProcessingServiceBase get a stage. Any others from
            // the provider are not run.
            foreach (var service in services.OfType<PhotoProcessingServiceBase>())
            {
                workerTasks.Add(StartStage(service, coordinator, token, drainCts.Token));
            }

            discovery = new FileDiscoveryService(_imageRepository, _settings, Configuration, _logger, _telemetryService,
                _folderStatisticsTracker, _databasePollerTrigger);
            // Runs off this thread. The run token, not the Task.Run token, controls its lifetime.
            discoveryTask = Task.Run(() => discovery.StartAllAsync(directories, token), CancellationToken.None);

            SetState(ProcessingState.Running);
            FireProgressUpdate(true);

            // Returns true only in auto-complete mode once the pipeline is idle. Otherwise it
            // keeps polling until the token is cancelled.
            bool completed = await PollAsync(discovery, autoCompleteIngestion, token).ConfigureAwait(false);
            if (completed)
            {
                _logger.LogInformation("[ServiceOrchestrator] All work completed.");
                SetState(ProcessingState.Idle);
                FireProgressUpdate(true);
                // A throwing handler is logged, so it cannot turn a completed run into a failed
                // one.
                try { AllWorkCompleted?.Invoke(this, EventArgs.Empty); }
                catch (Exception ex) { _logger.LogError(ex, "[ServiceOrchestrator] AllWorkCompleted handler failed."); }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("[ServiceOrchestrator] Run cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ServiceOrchestrator] Run failed.");
        }
        finally
        {
            // A completed run keeps Idle, and every other exit passes through Stopping.
            if (_processingState != ProcessingState.Idle)
                SetState(ProcessingState.Stopping);
            // After a completed run the token is not yet cancelled. Cancelling it here is what
            // stops discovery and the stage workers.
            try { _runCts?.Cancel(); } catch (ObjectDisposedException) { }
            if (discovery != null)
                await discovery.StopDiscoveryAsync().ConfigureAwait(false);
            // Discovery exceptions are swallowed, so shutdown continues.
            try { await discoveryTask.ConfigureAwait(false); } catch (Exception) { }

            // Stage workers stop on cancellation; their outbound channels are then completed and
            // drained by the result processors, which get ten seconds before being cut off.
            var finished = Task.WhenAll(workerTasks);
            // Cancelling drainCts makes the relays and result processors give up on results they
            // have not yet passed on.
            if (await Task.WhenAny(finished, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false) != finished)
                drainCts.Cancel();
            try { await finished.ConfigureAwait(false); } catch (Exception) { }

            _telemetryService.ProcessingStats.ProcessingEndTime = DateTime.UtcNow;
            // A completed run stays Idle, which clients read as "processing finished".
            if (_processingState != ProcessingState.Idle)
            {
                SetState(ProcessingState.Stopped);
                FireProgressUpdate(true);
            }
        }
    }

    /// <summary>
    /// Starts a stage's workers and result processor; the returned task ends when both are done.
    /// </summary>
    private Task StartStage(PhotoProcessingServiceBase service, ResultHandlerCoordinator coordinator, CancellationToken token, CancellationToken drainToken)
    {
        // The type name is the stage's key for counters, statistics and snapshots.
        var serviceType = service.GetType();
        var serviceName = serviceType.Name;
        StatisticsTracker.EnsureServiceCounterInitialized(serviceName);
        var counters = _counters.GetOrAdd(serviceName, _ => new StageCounters());

        var inbound = new PriorityQueueChannel<IPhotoProcessingRequest>();
        // Workers write to stageOutput, and a relay copies each result to outbound, counting it on
        // the way. Both channels are bounded, so workers wait when the coordinator falls behind.
        var stageOutput = Channel.CreateBounded<IPhotoProcessingResult>(Configuration.GetOutboundCapacityForService(serviceType));
        var outbound = Channel.CreateBounded<IPhotoProcessingResult>(Configuration.GetOutboundCapacityForService(serviceType));
        var channels = new ServiceChannels(service, inbound, outbound, service.WorkFilterPredicate);
        // The coordinator's processor reads outbound, saves results and can wake the poller.
        channels.ResultProcessorTask = coordinator.CreateResultProcessorTask(service, outbound.Reader, token, drainToken);
        lock (_channels)
        {
            _channels.Add(channels);
        }

        // Always at least one worker, even when the configured degree is zero or negative. The
        // workers share stageOutput, so none of them completes it.
        var workers = Enumerable.Range(0, Math.Max(1, Configuration.GetDegreeOfParallelismForService(serviceType)))
            .Select(_ => Task.Run(() => service.StartChannelProcessingAsync(inbound.Reader, stageOutput.Writer, token, completeChannelOnFinish: false), CancellationToken.None))
            .ToArray();
        // Completes stageOutput only after every worker has finished, which lets the relay loop
        // end.
        var workersDone = Task.WhenAll(workers).ContinueWith(_ => stageOutput.Writer.TryComplete(), TaskScheduler.Default);

        // Relays results to the coordinator, counting them so the poller knows what is in flight.
        var relay = Task.Run(async () =>
        {
            // Reads with no token, so results left after the workers stop are still relayed. Only
            // drainToken cuts the relay short, and the continuation completes outbound in either
            // case.
            await foreach (var result in stageOutput.Reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
            {
                Interlocked.Increment(ref counters.Produced);
                await outbound.Writer.WriteAsync(result, drainToken).ConfigureAwait(false);
            }
        }, CancellationToken.None).ContinueWith(_ => outbound.Writer.TryComplete(), TaskScheduler.Default);

        // The stage task ends once its workers, relay and result processor have all finished.
        return Task.WhenAll(workersDone, relay, channels.ResultProcessorTask);
    }

    /// <summary>
    /// Feeds the stages until cancelled. With autoComplete, returns true once discovery is done and
    /// polls over two poll intervals find nothing queued or in flight and no batch being saved.
    /// </summary>
    private async Task<bool> PollAsync(FileDiscoveryService discovery, bool autoComplete, CancellationToken token)
    {
        DateTime? idleSinceUtc = null;
        long lastActivity = -1;
        DateTime lastChangeUtc = DateTime.UtcNow;
        while (!token.IsCancellationRequested)
        {
            // Wakes on the trigger or after the poll interval, whichever comes first.
            await _databasePollerTrigger.WaitAsync(Configuration.DatabasePollerInterval, token).ConfigureAwait(false);

            // The poll starts as idle only when discovery is idle.
            bool idle = discovery.IsIdle;
            List<ServiceChannels> channels;
            lock (_channels)
            {
                // Works on a copy, so RunAsync can change the list during a poll.
                channels = [.. _channels];
            }

            long outstanding = 0;
            foreach (var sc in channels)
            {
                // The entry always exists, because StartStage creates it before adding the
                // channels.
                var counters = _counters[sc.Service.GetType().Name];
                await DispatchNewWorkAsync(sc, counters, token).ConfigureAwait(false);
                // Items dispatched without a result yet. For example, 120 dispatched and 100
                // produced gives 20 in flight.
                outstanding += Interlocked.Read(ref counters.Dispatched) - Interlocked.Read(ref counters.Produced);
                if (sc.Inbound.Reader.Count > 0 || sc.Outbound.Reader.Count > 0)
                    idle = false;
            }

            // Dispatched and produced counts only grow, so their sum changes whenever work moves.
            long activity = _counters.Values.Sum(c => Interlocked.Read(ref c.Dispatched) + Interlocked.Read(ref c.Produced));
            if (activity != lastActivity)
            {
                lastActivity = activity;
                lastChangeUtc = DateTime.UtcNow;
            }
            // In-flight items block idleness for only 30 seconds after the last activity. An item
            // that never produces a result stops holding the run open after that.
            if (outstanding > 0 && DateTime.UtcNow - lastChangeUtc < StalledItemTimeout)
                idle = false;
            // _lastBatchSavedUtc is set by FireProgressUpdate(false), so a batch saved within the
            // last poll interval keeps the run busy.
            if (DateTime.UtcNow - _lastBatchSavedUtc < Configuration.DatabasePollerInterval)
                idle = false;

            StatisticsTracker.UpdateChannelCounts(channels);

            // With a 2-second interval, the first idle poll starts the clock, and the run
            // completes at the first idle poll at least 4 seconds later. Any busy poll in between
            // resets the clock.
            if (!idle)
                idleSinceUtc = null;
            else if (idleSinceUtc == null)
                idleSinceUtc = DateTime.UtcNow;
            else if (autoComplete && DateTime.UtcNow - idleSinceUtc >= 2 * Configuration.DatabasePollerInterval)
                return true;
        }
        // Reached only when the loop ends because the token was cancelled.
        return false;
    }

    /// <summary>A dispatched item with no result after this long (its worker threw) stops counting as in flight.</summary>
    private static readonly TimeSpan StalledItemTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Queues the images the stage's predicate selects that this run has not queued yet.
    /// </summary>
    private async Task<int> DispatchNewWorkAsync(ServiceChannels sc, StageCounters counters, CancellationToken token)
    {
        var service = (PhotoProcessingServiceBase)sc.Service;
        int capacity = Configuration.GetInboundCapacityForService(service.GetType());
        // Asks only for free inbound room. Capacity 200 with 150 queued requests 50, and a full or
        // overfull channel skips the query.
        int room = capacity - sc.Inbound.Reader.Count;
        if (room <= 0)
            return 0;

        List<int> queuedIds;
        lock (counters.QueuedIds)
        {
            // The copy matters because ExcludeIds embeds the list itself in the query expression.
            queuedIds = [.. counters.QueuedIds];
        }
        // Thumbnail items are loaded only for stages that ask for them.
        var items = await _imageRepository.GetImagesByPredicateAsync(ExcludeIds(sc.Predicate, queuedIds), token,
            maxItems: room, includeThumbnailItems: service.RequiresThumbnailItems).ConfigureAwait(false);
        foreach (var item in items)
        {
            lock (counters.QueuedIds)
            {
                // Ids are never removed during a run, so each image is queued at most once per
                // run, even when its result failed.
                counters.QueuedIds.Add(item.Id);
            }
            // Counted before the write, so an item is never produced before it is counted as
            // dispatched.
            Interlocked.Increment(ref counters.Dispatched);
            await sc.Inbound.Writer.WriteAsync(new PhotoProcessingRequest(item), token).ConfigureAwait(false);
        }
        if (items.Count > 0)
        {
            sc.DateTime_LastDbScan = DateTime.UtcNow;
            _logger.LogDebug($"[ServiceOrchestrator] Queued {items.Count} items for {service.GetType().Name}");
        }
        return items.Count;
    }

    /// <summary>
    /// Builds "predicate AND NOT ids.Contains(image.Id)" and reuses the predicate's own parameter,
    /// so the original body stays bound. An empty list returns the predicate unchanged.
    /// </summary>
    private static Expression<Func<ImageEntity, bool>> ExcludeIds(Expression<Func<ImageEntity, bool>> predicate, List<int> ids)
    {
        if (ids.Count == 0)
            return predicate;
        var parameter = predicate.Parameters[0];
        // Names the List<int>.Contains(int) overload explicitly for the expression call.
        var contains = Expression.Call(Expression.Constant(ids), typeof(List<int>).GetMethod(nameof(List<int>.Contains), [typeof(int)])!,
            Expression.Property(parameter, nameof(ImageEntity.Id)));
        return Expression.Lambda<Func<ImageEntity, bool>>(Expression.AndAlso(predicate.Body, Expression.Not(contains)), parameter);
    }

    public async Task StopAllAsync()
    {
        // Cancels the current run, if any, then waits for its finally block. With no run active,
        // _runTask is already complete.
        try { _runCts?.Cancel(); } catch (ObjectDisposedException) { }
        await _runTask.ConfigureAwait(false);
    }

    public Task SetProcessingPriorityAsync(ProcessingPriority priority)
    {
        // Worker counts apply from the next run; the poll interval from the next poll.
        CurrentPriority = priority;
        // Also written to the settings, so later readers of the settings see the new priority.
        _settings.BackgroundProcessingPriority = priority;
        Configuration = OrchestratorConfigurationBuilder.ForPriority(priority);
        FireProgressUpdate(true);
        return Task.CompletedTask;
    }

    public bool TryGetChannelCounts(string serviceName, out int inboundCount, out int outboundCount)
        => StatisticsTracker.TryGetChannelCounts(serviceName, out inboundCount, out outboundCount);

    public void FireThumbnailBatchCompleted(List<int> workItemIds)
    {
        try
        {
            // Handler exceptions are logged, so the caller's flow continues.
            ThumbnailBatchCompleted?.Invoke(this, new ThumbnailBatchCompletedEventArgs { ImageIds = workItemIds });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ServiceOrchestrator] ThumbnailBatchCompleted handler failed.");
        }
    }

    /// <summary>
    /// Raises ProgressUpdated. Called by the result coordinator after each saved batch
    /// (forced = false) and by the orchestrator on state changes (forced = true).
    /// </summary>
    public void FireProgressUpdate(bool forced)
    {
        // Only coordinator calls mark a saved batch, which holds PollAsync off idleness for one
        // interval.
        if (!forced)
            _lastBatchSavedUtc = DateTime.UtcNow;
        try
        {
            ProgressUpdated?.Invoke(this, new ProgressSnapshotEventArgs { Snapshot = CreateProgressSnapshot() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ServiceOrchestrator] ProgressUpdated handler failed.");
        }
    }

    public ProgressSnapshot CreateProgressSnapshot()
    {
        var initial = InitialServiceCounts ?? new Dictionary<string, int>();
        // Covers stages seen this session and stages with stored totals. A stage missing from
        // either source counts zero there.
        var names = StatisticsTracker.ResultsProcessedPerService.Keys.Union(initial.Keys).Distinct().ToList();
        var services = names.Select(name =>
        {
            TryGetChannelCounts(name, out var inbound, out var outbound);
            return new ServiceProgress
            {
                ServiceName = name,
                InboundQueueDepth = inbound,
                OutboundQueueDepth = outbound,
                ProcessedThisSession = StatisticsTracker.ResultsProcessedPerService.TryGetValue(name, out var session) ? session : 0,
                ProcessedPreviously = initial.TryGetValue(name, out var previous) ? previous : 0,
                ItemsPerSecond = StatisticsTracker.ItemsPerSecondPerService.TryGetValue(name, out var rate) ? rate : 0
            };
        }).ToList();

        return new ProgressSnapshot
        {
            State = _processingState,
            Timestamp = DateTime.UtcNow,
            ProcessingStartTime = _processingStartTime,
            TotalImageCount = _telemetryService.DatabaseStats.TotalMediaItems,
            TotalImagesOnDisk = _telemetryService.ProcessingStats.TotalImagesOnDisk,
            TotalImagesProcessedThisSession = services.Sum(s => s.ProcessedThisSession),
            TotalMediaSourceDirectoriesCount = _mediaSourceDirectoriesCount,
            OverallThroughputImagesPerSecond = services.Sum(s => s.ItemsPerSecond),
            ServiceProcessedCounts = services.ToDictionary(s => s.ServiceName, s => s.ProcessedPreviously + s.ProcessedThisSession, StringComparer.OrdinalIgnoreCase),
            Services = services,
            FolderProgress = _folderStatisticsTracker.CreateSnapshot()
        };
    }

    /// <summary>
    /// Keeps the view model and telemetry in step with the state the orchestrator reports.
    /// </summary>
    private void SetState(ProcessingState state)
    {
        _processingState = state;
        ViewModel.ProcessingState = state;
        _telemetryService.ProcessingStats.ProcessingState = state;
    }

    public async ValueTask DisposeAsync()
    {
        // Stops any run before disposing the lock that StartAllAsync uses.
        await StopAllAsync().ConfigureAwait(false);
        _runLock.Dispose();
    }

    /// <summary>
    /// Fields rather than properties, so Interlocked can take them by reference. QueuedIds is
    /// guarded by locking on the set itself.
    /// </summary>
    private sealed class StageCounters
    {
        public long Dispatched;
        public long Produced;
        public readonly HashSet<int> QueuedIds = [];
    }
}
