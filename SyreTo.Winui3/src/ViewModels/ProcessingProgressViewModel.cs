/*
 * Turns telemetry events, IPC progress snapshots from a worker process and a directory scan into
 * bindable dashboard state: summary totals, per-service rows, per-folder rows, scan status and the
 * start/stop controls. Database-category telemetry is applied at once; processing telemetry and
 * IPC snapshots only set pending flags and store the newest snapshot, and a 200 ms DispatcherTimer
 * applies them together before recomputing folder totals. InitializeAsync must run on page load:
 * its first call seeds folder rows from the database, then in the background scans folders and
 * loads orchestrator statistics; later calls only refresh database counts. Start, stop and
 * priority changes go to the worker as IPC commands while the view model holds a Starting or
 * Stopping state that stale snapshots may not overwrite.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Ipc;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services;
using SyreTo.Core.Services.Ingestion;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator;
using SyreTo.Core.Services.Services.MetaDataService;
using SyreTo.Core.Services.Telemetry;
using SyreTo.Winui3.Contracts.Services;
using SyreTo.Winui3.Helpers;
using SyreTo.Winui3.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinUIEx;

namespace SyreTo.Winui3.ViewModels;

/// <summary>
/// ViewModel for Processing Progress Dashboard
/// Features:
/// - Event-driven + batched UI updates (200ms interval)
/// - Telemetry service integration for DB stats
/// - Real-time service progress tracking
/// - Folder-level progress with multi-service bars
/// 
/// UI Update Throttling:
/// - StatsChanged and IPC progress events only mark updates as pending
/// - Pending updates are applied together on a 200ms timer tick
/// - Uses _statsUpdatePending and _progressUpdatePending flags
/// - Debug logging tracks batch sizes and timing
/// </summary>
public partial class ProcessingProgressViewModel : ObservableObject
{
    // Fields
    private readonly IServiceOrchestrator _orchestrator;
    /// <summary>
    /// Supplies the orchestrator, the initial background priority from its settings, and the
    /// database service that lists configured media source directories.
    /// </summary>
    private readonly LiveGalleryManager _liveGalleryManager;
    private readonly ILiveGalleryLogger _logger;
    /// <summary>
    /// Captured in the constructor from the creating thread; every continuation that may run on a
    /// pool thread (Task.Run, ConfigureAwait(false), event callbacks) goes through it before
    /// touching bound state.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;
    /// <summary>
    /// Read directly for DatabaseStats and ProcessingStats; its StatsChanged event drives both the
    /// immediate database updates and the batched processing updates.
    /// </summary>
    private readonly ITelemetryService _telemetryService;
    /// <summary>
    /// Used only when a stop command times out, to end the worker process directly.
    /// </summary>
    private readonly IWorkerControllerService _workerController;
    /// <summary>
    /// Started in the constructor; its progress and packet events feed the dashboard and all start,
    /// stop and priority commands go through it.
    /// </summary>
    private readonly IpcClient _ipcClient;

    // Observable Properties - Summary Card Totals
    private int _totalMetaDataCount;
    /// <summary>
    /// These plain backing fields are zeroed and refilled only by RecalculateSummaries, and their
    /// getters change for bindings only when that method raises PropertyChanged for each of them.
    /// </summary>
    private int _totalThumbnailCount;
    private int _totalFacialRecognitionCount;
    private int _totalFaceIdentityResolutionCount;
    private int _totalProcessedAllFolders;
    private int _totalImagesAllFolders;
    private int _totalFoldersCount;

    // Snapshot Properties (updated from snapshot, not individual service properties)
    private int _snapshotProcessedThisSession;
    /// <summary>
    /// Copied from the applied snapshot in the timer tick; the speed, elapsed and ETA properties
    /// below compute from these values instead of from individual service rows.
    /// </summary>
    private double _snapshotThroughput;
    private DateTime? _snapshotProcessingStartTime;
    private double _snapshotProgressPercentage;
    /// <summary>
    /// Formatted string shown before any recalculation; RecalculateSummaries replaces it with an
    /// invariant-culture two-decimal percentage.
    /// </summary>
    private string _overallPercentageComplete = "0.00%";

    // Debug Messages Collection
    public BatchObservableCollection<string> DebugMessages { get; } = new BatchObservableCollection<string>();

    /// <summary>
    /// Runs only while work is pending: handlers start it if it is idle, and a tick that finds
    /// neither flag set stops it.
    /// </summary>
    private readonly DispatcherTimer _uiUpdateTimer;
    /// <summary>
    /// Both flags are set in dispatcher callbacks and cleared in the tick, all on the UI thread, so
    /// they need no locking.
    /// </summary>
    private bool _statsUpdatePending;
    private bool _progressUpdatePending;
    /// <summary>
    /// Holds only the most recent IPC snapshot; if three updates arrive within one 200 ms interval,
    /// the first two are overwritten and only the third is applied.
    /// </summary>
    private ProgressSnapshotEventArgs? _pendingProgressSnapshot;
    /// <summary>
    /// Hides the IPC pulse indicator 150 ms after the most recent packet.
    /// </summary>
    private readonly DispatcherTimer _ipcPulseResetTimer;
    /// <summary>
    /// Set before the first awaited work, so a second InitializeAsync call, even while the first is
    /// still running, takes the re-navigation path.
    /// </summary>
    private bool _isInitialized = false;

    // Public Properties for UI Binding
    public int TotalMetaDataCount => _totalMetaDataCount;
    public int TotalThumbnailCount => _totalThumbnailCount;
    public int TotalFacialRecognitionCount => _totalFacialRecognitionCount;
    public int TotalFaceIdentityResolutionCount => _totalFaceIdentityResolutionCount;
    public int TotalProcessedAllFolders => _totalProcessedAllFolders;
    public int TotalImagesAllFolders => _totalImagesAllFolders;
    public int TotalFoldersCount => _totalFoldersCount;

    // Database Stats Properties (from telemetry service)
    public int TotalPhotoPanoramaImages => _telemetryService.DatabaseStats.TotalPhotoPanoramaImages;
    public int TotalPhotoUltraPanoramaImages => _telemetryService.DatabaseStats.TotalPhotoUltraPanoramaImages;
    public int TotalPhotoVerticalPanoramaImages => _telemetryService.DatabaseStats.TotalPhotoVerticalPanoramaImages;

    /// <summary>
    /// Seeded from telemetry in the constructor and later changed only to a non-zero new value from
    /// a Database event or on re-navigation.
    /// </summary>
    [ObservableProperty]
    public partial int TotalMediaSourceDirectoriesCount { get; set; }

    /// <summary>
    /// Opened for five seconds by ShowWorkerConnectedBannerIfRunningAsync.
    /// </summary>
    [ObservableProperty]
    public partial bool IsWorkerConnectedInfoBarOpen { get; set; }

    public string OverallPercentageComplete => _overallPercentageComplete;

    /// <summary>
    /// The indexed count from DatabaseStats.TotalMediaItems, distinct from TotalImagesOnDisk, which
    /// comes from the worker's snapshot.
    /// </summary>
    [ObservableProperty]
    public partial int TotalImageCount { get; set; }

    /// <summary>
    /// Uses the current culture's group separator, e.g. 12345 becomes "12,345" under en-US.
    /// </summary>
    public string TotalImageCountDisplay => TotalImageCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Taken from each applied snapshot; it is the denominator for the ETA and is passed to every
    /// service row when the row is created or updated.
    /// </summary>
    [ObservableProperty]
    public partial int TotalImagesOnDisk { get; set; }

    /// <summary>
    /// Set locally to Starting or Stopping by the commands and otherwise from snapshots, subject to
    /// the stale-state filters in the IPC handler and the timer tick.
    /// </summary>
    [ObservableProperty]
    public partial ServiceOrchestrator.ProcessingState ProcessingState { get; set; }

    [ObservableProperty]
    public partial ProcessingPriority CurrentPriority { get; set; }

    /// <summary>
    /// Generated change hook; the two display strings are computed properties, so their names must
    /// be raised by hand whenever the count changes.
    /// </summary>
    partial void OnTotalImageCountChanged(int value)
    {
        OnPropertyChanged("TotalImageCountDisplay");
        OnPropertyChanged(nameof(IndexedVsDiscoveredDisplay));
    }

    /// <summary>
    /// Keeps the toggle button's text, glyph and enabled state in step with every state change and
    /// re-queries the command's CanExecute.
    /// </summary>
    partial void OnProcessingStateChanged(ServiceOrchestrator.ProcessingState value)
    {
        OnPropertyChanged("ToggleButtonContent");
        OnPropertyChanged("ToggleButtonIconGlyph");
        OnPropertyChanged("IsToggleButtonEnabled");
        ToggleProcessingCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Refreshes the index and both labels, which all derive from CurrentPriority.
    /// </summary>
    partial void OnCurrentPriorityChanged(ProcessingPriority value)
    {
        OnPropertyChanged(nameof(CurrentPriorityIndex));
        OnPropertyChanged(nameof(CurrentProcessingSpeedLabel));
        OnPropertyChanged(nameof(ChangeModeButtonLabel));
    }

    /// <summary>
    /// Exposes the priority enum as a zero-based index for a selector control; the getter is a
    /// plain cast.
    /// </summary>
    public int CurrentPriorityIndex
    {
        get => (int)CurrentPriority;
        set
        {
            // Only indexes 0 to 2 are accepted and anything else is ignored; selecting 1 calls
            // SetPriorityAsync((ProcessingPriority)1), which changes CurrentPriority before its
            // first await and then sends the command, with the returned task discarded.
            if (value >= 0 && value <= 2)
            {
                _ = SetPriorityAsync((ProcessingPriority)value);
            }
        }
    }

    /// <summary>
    /// Both labels print the enum member name, so they refresh through OnCurrentPriorityChanged.
    /// </summary>
    public string CurrentProcessingSpeedLabel => $"Speed: {CurrentPriority}";
    public string ChangeModeButtonLabel => $"Background Processing: {CurrentPriority}";

    /// <summary>
    /// Stays "Never" until the first snapshot is applied, then shows that snapshot's timestamp in
    /// local HH:mm:ss.
    /// </summary>
    [ObservableProperty]
    public partial string LastUpdateTime { get; set; } = "Never";

    /// <summary>
    /// Cleared at the start of the first InitializeAsync, before any awaited work.
    /// </summary>
    [ObservableProperty]
    public partial bool IsLoadingHistoricalData { get; set; } = true;

    [ObservableProperty]
    public partial string LoadingStatusMessage { get; set; } = "Loading historical processing data...";

    // Collections
    public BatchObservableCollection<ServiceProgressItem> Services { get; } = new BatchObservableCollection<ServiceProgressItem>();
    /// <summary>
    /// Services holds one row per ServiceName and FolderProgress one row per FolderPath; both are
    /// updated in place rather than rebuilt, so the existing item objects stay bound.
    /// </summary>
    public BatchObservableCollection<FolderProcessingProgressItem> FolderProgress { get; } = new BatchObservableCollection<FolderProcessingProgressItem>();

    /// <summary>
    /// This and the following scan properties are written only through the dispatcher by
    /// ScanDirectoriesForTotalsAsync.
    /// </summary>
    [ObservableProperty]
    public partial bool IsScanningDirectories { get; set; }

    [ObservableProperty]
    public partial int DirectoriesScanned { get; set; }

    [ObservableProperty]
    public partial int TotalDirectoriesToScan { get; set; }

    [ObservableProperty]
    public partial string DirectoryScanStatusText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string DirectoryScanSummaryText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsDirectoryScanSummaryVisible { get; set; }

    // Processing Speed & Stats Properties (from snapshot, not individual service properties)
    public int TotalImagesProcessedThisSession => _snapshotProcessedThisSession;

    /// <summary>
    /// Backed by the snapshot field; raised on every applied snapshot because the field is not
    /// observable by itself.
    /// </summary>
    public double OverallThroughput => _snapshotThroughput;

    /// <summary>
    /// One decimal place, e.g. 12.345 gives "12.3 images/sec".
    /// </summary>
    public string OverallThroughputDisplay => $"{OverallThroughput:F1} images/sec";

    /// <summary>
    /// Remaining work divided by current throughput: with 10,000 images on disk, 4,000 processed
    /// and 20 images/sec, 6,000 / 20 = 300 s, which is not under 60 s, so it shows "5.0 minutes".
    /// </summary>
    public string EstimatedTimeRemainingDisplay
    {
        get
        {
            // Guards the division below: zero or negative throughput, or an unknown disk total,
            // yields a placeholder instead of an infinite or negative time.
            if (_snapshotThroughput <= 0 || TotalImagesOnDisk <= 0)
                return "Calculating...";

            var remainingImages = TotalImagesOnDisk - _snapshotProcessedThisSession;
            // Processed counts equal to or above the disk total are shown as complete.
            if (remainingImages <= 0)
                return "Complete";

            var remainingSeconds = remainingImages / _snapshotThroughput;
            var eta = TimeSpan.FromSeconds(remainingSeconds);

            // Chooses the largest unit that keeps the value readable: under a minute in seconds,
            // under an hour in minutes, otherwise in hours.
            if (eta.TotalSeconds < 60)
                return $"{eta.TotalSeconds:F0} seconds";
            if (eta.TotalMinutes < 60)
                return $"{eta.TotalMinutes:F1} minutes";
            return $"{eta.TotalHours:F1} hours";
        }
    }

    /// <summary>
    /// Recomputed from DateTime.UtcNow each time it is read, so it only advances when a tick raises
    /// it.
    /// </summary>
    public string ElapsedTimeDisplay
    {
        get
        {
            if (!_snapshotProcessingStartTime.HasValue)
                return "Not started";

            // Subtracts from UtcNow, so the start time is treated as UTC; the hh specifier shows
            // the TimeSpan's Hours component and does not include days.
            var elapsed = DateTime.UtcNow - _snapshotProcessingStartTime.Value;
            return elapsed.ToString(@"hh\:mm\:ss");
        }
    }

    /// <summary>
    /// Lists services with non-zero session counts, largest first, with a trailing "Service"
    /// trimmed: MetaDataService 300 and ThumbnailService 120 give "MetaData: 300, Thumbnail: 120".
    /// </summary>
    public string ServiceBreakdownDisplay
    {
        get
        {
            // With rows present but all counts zero, the filter below leaves nothing and the
            // result is an empty string rather than this message.
            if (Services.Count == 0)
                return "No processing activity yet";

            var breakdown = Services
                .Where(s => s.ProcessedThisSession > 0)
                .OrderByDescending(s => s.ProcessedThisSession)
                .Select(s => $"{(s.ServiceName.EndsWith("Service", StringComparison.Ordinal) ? s.ServiceName[..^"Service".Length] : s.ServiceName)}: {s.ProcessedThisSession:N0}");

            return string.Join(", ", breakdown);
        }
    }

    // Log Pause/Resume State
    [ObservableProperty]
    public partial bool IsLogPaused { get; set; } = true; // Start paused to avoid UI overhead on startup

    // Command for Refresh Log button
    public SimpleRelayCommand RefreshLogCommand { get; }

    // Command for Toggle Button
    public IAsyncRelayCommand ToggleProcessingCommand { get; }
    /// <summary>
    /// Start and Stop can also be invoked directly and, unlike the toggle, have no can-execute
    /// condition.
    /// </summary>
    public IAsyncRelayCommand StartProcessingCommand { get; }
    public IAsyncRelayCommand StopProcessingCommand { get; }
    public IAsyncRelayCommand<ProcessingPriority> SetPriorityCommand { get; }

    // Toggle Button UI Properties
    public string ToggleButtonContent => ProcessingState switch
    {
        ServiceOrchestrator.ProcessingState.Stopped => "Start All",
        ServiceOrchestrator.ProcessingState.Starting => "Starting...",
        ServiceOrchestrator.ProcessingState.Running => "Stop All",
        ServiceOrchestrator.ProcessingState.Paused => "Stop All",
        ServiceOrchestrator.ProcessingState.Stopping => "Stopping...",
        _ => "Start All"
    };

    /// <summary>
    /// Running and Paused share one glyph, the two transitional states share another, and every
    /// other state falls back to the default glyph.
    /// </summary>
    public string ToggleButtonIconGlyph => ProcessingState switch
    {
        ServiceOrchestrator.ProcessingState.Running => "\uE71A",    // Stop icon
        ServiceOrchestrator.ProcessingState.Paused => "\uE71A",
        ServiceOrchestrator.ProcessingState.Starting => "\uEA3A",   // Loading icon
        ServiceOrchestrator.ProcessingState.Stopping => "\uEA3A",
        _ => "\uE768"                  // Play icon
    };

    /// <summary>
    /// Disabled during Starting and Stopping, so the toggle cannot issue a second command while one
    /// transition is in progress.
    /// </summary>
    public bool IsToggleButtonEnabled =>
        ProcessingState == ServiceOrchestrator.ProcessingState.Stopped ||
        ProcessingState == ServiceOrchestrator.ProcessingState.Paused ||
        ProcessingState == ServiceOrchestrator.ProcessingState.Running;  // Allow stopping when running

    /// <summary>
    /// Messages are inserted at index 0, so the joined text lists the newest first; it is re-raised
    /// on each DebugMessages change.
    /// </summary>
    public string BatchProcessingNotesText => string.Join(Environment.NewLine, DebugMessages);

    /// <summary>
    /// Incremented once per received packet of any type, on the UI thread.
    /// </summary>
    [ObservableProperty]
    public partial long TotalIpcPacketsReceived { get; set; }

    /// <summary>
    /// Set true on each packet and cleared by the reset timer.
    /// </summary>
    [ObservableProperty]
    public partial bool IsIpcPulseVisible { get; set; }

    /// <summary>
    /// Filled once by SetUiVisibility and then left unchanged.
    /// </summary>
    public string? NoMediaFoldersDefinedMessage { get; set; }

    /// <summary>
    /// Plain properties without change notification of their own; SetUiVisibility raises their
    /// names after assigning them.
    /// </summary>
    public bool MediaFoldersDefined { get; set; }

    public bool MediaFoldersNotDefined { get; set; }

    // Constructor
    public ProcessingProgressViewModel(
        LiveGalleryManager liveGalleryManager,
        ILiveGalleryLogger logger,
        ITelemetryService telemetryService,
        IWorkerControllerService workerController,
        IpcClient ipcClient)
    {
        // Each dependency is required; a null argument fails construction at once rather than on
        // first use.
        _liveGalleryManager = liveGalleryManager ?? throw new ArgumentNullException(nameof(liveGalleryManager));
        // A manager whose ServiceOrchestrator is null also throws, under the same parameter name.
        _orchestrator = liveGalleryManager?.ServiceOrchestrator ?? throw new ArgumentNullException(nameof(liveGalleryManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
        _workerController = workerController ?? throw new ArgumentNullException(nameof(workerController));
        _ipcClient = ipcClient ?? throw new ArgumentNullException(nameof(ipcClient));

        // Initialize Media Directory View
        // Initialize directory count from persisted configuration for instant display
        TotalMediaSourceDirectoriesCount = _telemetryService.DatabaseStats.MediaSourceDirectories;

        // Initialize properties
        // Get current dispatcher queue for UI thread marshalling
        _dispatcher = DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException("Must be created on UI thread");

        // Initialize commands
        ToggleProcessingCommand = new AsyncRelayCommand(ToggleProcessingAsync, () => IsToggleButtonEnabled);
        // Start, stop and priority share the private methods that the toggle and index setter use.
        StartProcessingCommand = new AsyncRelayCommand(StartProcessingAsync);
        StopProcessingCommand = new AsyncRelayCommand(StopProcessingAsync);
        SetPriorityCommand = new AsyncRelayCommand<ProcessingPriority>(SetPriorityAsync);
        // The refresh command has no can-execute predicate and is always available.
        RefreshLogCommand = new SimpleRelayCommand(RefreshLog, null);

        // Subscribe to telemetry service events for event-driven updates
        _telemetryService.StatsChanged += OnStatsChanged;
        // Keeps the joined notes text in step with any insert or removal in the message list.
        DebugMessages.CollectionChanged += (s, e) => OnPropertyChanged(nameof(BatchProcessingNotesText));

        // Progress snapshots feed the batched update; bare packet notifications only drive the
        // counter and pulse.
        _ipcClient.ProgressUpdateReceived += OnIpcProgressUpdateReceived;
        _ipcClient.PacketReceived += OnIpcPacketReceived;

        // Initialize UI throttling timer to avoid blocking on rapid event storms
        // Timer fires every 200ms to batch UI updates
        _uiUpdateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)  // 5 updates per second to reduce UI pressure
        };
        // The tick is the only place where pending processing stats and IPC snapshots reach the
        // UI.
        _uiUpdateTimer.Tick += OnUiUpdateTimerTick;

        // A short one-shot window for the packet pulse; OnIpcPacketReceived restarts it on every
        // packet.
        _ipcPulseResetTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(150)
        };
        // The timer is not stopped here, so it ticks again every 150 ms, setting the same false
        // value until the next packet restarts it.
        _ipcPulseResetTimer.Tick += (s, e) =>
        {
            IsIpcPulseVisible = false;
        };

        // Ensure IPC connection is active so we can receive worker updates
        _ipcClient.Start();

        // Initialize values from database for immediate display
        TotalImageCount = _telemetryService.DatabaseStats.TotalMediaItems;
        // Seeded from telemetry so the toggle shows the right label before the first IPC snapshot
        // arrives.
        ProcessingState = _telemetryService.ProcessingStats.ProcessingState;
        // Assigning here fires OnCurrentPriorityChanged but sends no command, since
        // SetPriorityAsync is not involved.
        CurrentPriority = _liveGalleryManager.LiveGallerySettings.BackgroundProcessingPriority;

        _logger.LogDebug("[ProcessingProgressViewModel] Initialized with telemetry + event-driven updates, UI throttling enabled (100ms)");
    }

    /// <summary>
    /// Event handler for telemetry service stats changes.
    /// OPTIMIZED: Updates are batched using a timer to avoid blocking on rapid events.
    /// Instead of updating UI on every event, we batch updates
    /// and process them every 200ms via the timer (max 5 updates/second).
    /// </summary>
    private void OnStatsChanged(object? sender, StatsChangedEventArgs e)
    {
        // Enqueue event handling on UI thread
        _ = _dispatcher.TryEnqueue(() =>
        {
            // Handle database stats updates
            if (e.Category == StatsCategory.Database)
            {
                // Database-category changes are applied immediately on the UI thread rather than
                // batched, and the method returns before the timer logic.
                int newTotalImageCount = _telemetryService.DatabaseStats.TotalMediaItems;
                if (newTotalImageCount != TotalImageCount)
                    TotalImageCount = newTotalImageCount;

                // Update directory count for debugging
                int newDirCount = _telemetryService.DatabaseStats.MediaSourceDirectories;
                // A zero count is ignored here, so a momentary zero from telemetry does not blank
                // the directory count.
                if (newDirCount > 0 && newDirCount != TotalMediaSourceDirectoriesCount)
                {
                    TotalMediaSourceDirectoriesCount = newDirCount;
                }

                // Update database-level stats (panorama counts, etc.)
                OnPropertyChanged(nameof(TotalPhotoPanoramaImages));
                // The panorama getters read telemetry directly, so raising their names is all that
                // is needed to refresh them.
                OnPropertyChanged(nameof(TotalPhotoUltraPanoramaImages));
                OnPropertyChanged(nameof(TotalPhotoVerticalPanoramaImages));

                // Also update UI visibility message
                SetUiVisibility();
                // Returning here means a Database event never starts or extends the batching
                // timer.
                return;
            }

            // Handle processing progress updates from telemetry service
            // THIS IS WHERE THE OPTIMIZATION HAPPENS!
            if (e.Category == StatsCategory.Processing)
            {
                // Processing-category events never touch the UI here; they only set the flag that
                // the next tick consumes.
                _logger.LogDebug($"[EVENT] OnStatsChanged - {e.ChangeDescription}");

                // Mark updates as pending and start/refresh the batching timer
                // This DOES NOT immediately update the UI, decoupling the event handler from UI updates
                _statsUpdatePending = true;

                // The timer is started only when idle and never restarted, so events at 0, 50 and
                // 120 ms are all handled by the same tick 200 ms after the first.
                if (!_uiUpdateTimer.IsEnabled)
                {
                    _logger.LogDebug($"[EVENT] Starting UI update timer (interval: {_uiUpdateTimer.Interval.TotalMilliseconds}ms)");
                    _uiUpdateTimer.Start();
                }
                else
                {
                    _logger.LogDebug("[EVENT] Stats update already pending, timer running");
                }
            }
        });
    }

    private void OnIpcProgressUpdateReceived(object? sender, ProgressSnapshotDto dto)
    {
        // The IPC client may raise this off the UI thread, so the conversion and all state reads
        // run in the dispatcher callback.
        _ = _dispatcher.TryEnqueue(() =>
        {
            _logger.LogDebug($"[IPC] ProgressUpdate: TotalOnDisk={dto.TotalImagesOnDisk}, TotalItems={dto.TotalItems}, IsRunning={dto.IsRunning}");

            // First map the processing state so UI reflects running/paused immediately
            // (IsRunning may not be set if we attached mid-scan after restart)
            ServiceOrchestrator.ProcessingState newState = dto.ProcessingState != ServiceOrchestrator.ProcessingState.Stopped
                ? dto.ProcessingState
                : (dto.IsRunning ? ServiceOrchestrator.ProcessingState.Running : ServiceOrchestrator.ProcessingState.Stopped);

            // The snapshot's own state wins unless it is Stopped, in which case IsRunning decides:
            // Stopped with IsRunning true maps to Running. A user-set Starting is kept against an
            // incoming Stopped, and Stopping against Running or Paused.
            if (newState != ProcessingState)
            {
                // Discard stale IPC updates that would revert a user-initiated transition:
                // a Stopped state while starting, or a Running/Paused state while stopping.
                bool isStaleUpdate =
                    (ProcessingState == ServiceOrchestrator.ProcessingState.Starting && newState == ServiceOrchestrator.ProcessingState.Stopped) ||
                    (ProcessingState == ServiceOrchestrator.ProcessingState.Stopping &&
                     (newState == ServiceOrchestrator.ProcessingState.Running || newState == ServiceOrchestrator.ProcessingState.Paused));

                // Applied immediately here rather than waiting for the tick, so the toggle
                // reflects a worker state change without the batching delay.
                if (!isStaleUpdate)
                {
                    ProcessingState = newState;
                    OnPropertyChanged(nameof(ToggleButtonContent));
                    OnPropertyChanged(nameof(ToggleButtonIconGlyph));
                    OnPropertyChanged(nameof(IsToggleButtonEnabled));
                    ToggleProcessingCommand.NotifyCanExecuteChanged();
                }
            }

            // The worker's priority overrides the local one; this only updates the UI and sends no
            // command back.
            if (dto.CurrentPriority != CurrentPriority)
            {
                CurrentPriority = dto.CurrentPriority;
            }

            // The spread copies the DTO's services into a new collection, so the pending snapshot
            // does not share that list; a null list becomes an empty array, which makes the tick
            // remove every service row.
            IReadOnlyList<ServiceProgress> services = dto.Services != null
                ? [.. dto.Services] : Array.Empty<ServiceProgress>();

            // A missing folder list stays null, so the tick logs a warning and leaves
            // FolderProgress as it is instead of clearing it.
            IReadOnlyList<FolderProcessingProgress>? folders = dto.FolderProgress != null
                ? [.. dto.FolderProgress] : null;

            // Repackages the DTO as an orchestrator snapshot so that the tick works from one
            // shape; a missing LastUpdateTime falls back to the current UTC time.
            var snapshot = new ProgressSnapshot
            {
                Services = services,
                FolderProgress = folders,
                TotalImageCount = dto.TotalItems,
                State = newState,
                TotalImagesOnDisk = dto.TotalImagesOnDisk,
                TotalMediaSourceDirectoriesCount = dto.TotalMediaSourceDirectoriesCount,
                TotalImagesProcessedThisSession = dto.TotalImagesProcessedThisSession,
                OverallThroughputImagesPerSecond = dto.OverallThroughputImagesPerSecond,
                ServiceProcessedCounts = dto.ServiceProcessedCounts ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                ProcessingStartTime = dto.StartTime,
                Timestamp = dto.LastUpdateTime ?? DateTime.UtcNow
            };

            _snapshotProgressPercentage = dto.ProgressPercentage;

            // Replaces any snapshot still waiting, so the tick applies only the newest.
            _pendingProgressSnapshot = new ProgressSnapshotEventArgs
            {
                Snapshot = snapshot
            };
            _progressUpdatePending = true;

            // Same start-if-idle rule as the stats handler, so one tick covers both kinds of
            // pending update.
            if (!_uiUpdateTimer.IsEnabled)
            {
                _uiUpdateTimer.Start();
            }
        });
    }

    /// <summary>
    /// Packets are counted and flashed in the UI only; their type is not inspected.
    /// </summary>
    private void OnIpcPacketReceived(object? sender, Core.Ipc.PacketType type)
    {
        _ = _dispatcher.TryEnqueue(() =>
        {
            TotalIpcPacketsReceived++;
            IsIpcPulseVisible = true;

            // Reset the pulse visual state quickly after a brief flash
            _ipcPulseResetTimer.Stop();
            // Stop-then-Start restarts the 150 ms window, so a steady stream of packets keeps the
            // pulse visible and it clears 150 ms after the last one.
            _ipcPulseResetTimer.Start();
        });
    }

    /// <summary>
    /// UI Update Throttling Timer Tick
    /// Batches multiple stats/progress update events and applies them once every 200ms
    /// </summary>
    private void OnUiUpdateTimerTick(object? sender, object e)
    {
        // Applies at most one stats refresh and one snapshot per tick, in that order, then raises
        // the toggle properties once.
        Stopwatch batchStart = Stopwatch.StartNew(); // Track total batch time

        // With nothing pending the timer stops itself, so it idles until a handler starts it
        // again.
        if (!_statsUpdatePending && !_progressUpdatePending)
        {
            _uiUpdateTimer.Stop();
            return;
        }

        _logger.LogDebug($"[BATCH] Timer tick at {DateTime.Now:HH:mm:ss.fff} - StatsPending:{_statsUpdatePending}, ProgressPending:{_progressUpdatePending}");

        try
        {
            // Handle stats update
            if (_statsUpdatePending)
            {
                Stopwatch statsBatchTime = Stopwatch.StartNew();
                _logger.LogDebug("[BATCH] Processing database stats update...");

                // Cleared before reading, so a stats event that arrives during this callback marks
                // new work for a later tick.
                _statsUpdatePending = false;

                // Apply database stats
                int newTotalImageCount = _telemetryService.DatabaseStats.TotalMediaItems;
                // Re-reads the indexed total from telemetry; the setter's change hook then
                // refreshes the two dependent display strings.
                if (newTotalImageCount != TotalImageCount)
                {
                    TotalImageCount = newTotalImageCount;
                }

                statsBatchTime.Stop();
                _logger.LogDebug($"[BATCH] DB stats updated in {statsBatchTime.ElapsedMilliseconds}ms");
            }

            // Handle progress update
            if (_progressUpdatePending && _pendingProgressSnapshot != null)
            {
                Stopwatch snapshotBatchTime = Stopwatch.StartNew();
                _logger.LogDebug("[BATCH] Processing progress snapshot...");

                _progressUpdatePending = false;

                // The pending snapshot is taken and cleared together, so each stored snapshot is
                // applied exactly once.
                ProgressSnapshot? args = _pendingProgressSnapshot.Snapshot;
                _pendingProgressSnapshot = null;

                _logger.LogDebug($"[BATCH] Snapshot details - Services: {args.Services?.Count ?? 0}, FolderProgress: {args.FolderProgress?.Count ?? 0}, State: {args.State}");

                // Update processing state and control
                // Don't update if new state is Stopped while starting
                ServiceOrchestrator.ProcessingState newState = args.State;
                // The stale-state rules are checked again because the user may have pressed Start
                // or Stop between the IPC callback and this tick.
                bool shouldUpdateState = !(ProcessingState == ServiceOrchestrator.ProcessingState.Starting &&
                     newState == ServiceOrchestrator.ProcessingState.Stopped);
                // Also discard stale Running/Paused updates while shutting down
                shouldUpdateState = shouldUpdateState && !(ProcessingState == ServiceOrchestrator.ProcessingState.Stopping &&
                     (newState == ServiceOrchestrator.ProcessingState.Running || newState == ServiceOrchestrator.ProcessingState.Paused));
                if (shouldUpdateState)
                {
                    ProcessingState = newState;
                }

                // Converts the snapshot's timestamp to local time, so a UTC fallback timestamp
                // displays in the user's zone.
                LastUpdateTime = args.Timestamp.ToLocalTime().ToString("HH:mm:ss");

                // Cascade from snapshot
                _snapshotProcessedThisSession = args.TotalImagesProcessedThisSession;
                // These plain fields feed the computed speed, elapsed and ETA properties raised
                // below.
                _snapshotThroughput = args.OverallThroughputImagesPerSecond;
                _snapshotProcessingStartTime = args.ProcessingStartTime;

                // Updated before the service rows below, so each row's UpdateFrom receives the new
                // disk total.
                if (args.TotalImagesOnDisk != TotalImagesOnDisk)
                {
                    TotalImagesOnDisk = args.TotalImagesOnDisk;
                    OnPropertyChanged(nameof(TotalImagesAllFolders));
                    OnPropertyChanged(nameof(IndexedVsDiscoveredDisplay));
                }

                // Raised on every snapshot because the computed values depend on fields and the
                // clock rather than on observable properties.
                OnPropertyChanged(nameof(TotalImagesProcessedThisSession));
                OnPropertyChanged(nameof(OverallThroughput));
                OnPropertyChanged(nameof(OverallThroughputDisplay));
                OnPropertyChanged(nameof(ElapsedTimeDisplay));
                OnPropertyChanged(nameof(EstimatedTimeRemainingDisplay));
                OnPropertyChanged(nameof(ServiceBreakdownDisplay));

                // ✨ BATCHED COLLECTION UPDATE - Suspend notifications to avoid N notifications per update
                // This is the PRIMARY OPTIMIZATION - all service updates are batched into ONE notification event
                Stopwatch collectionTime = Stopwatch.StartNew();
                // Only a count for the log line; it is set to 1 for the whole suspended batch.
                var notificationCount = 0;
                // Apply services update
                using (Services.SuspendNotifications())
                {
                    IReadOnlyList<ServiceProgress> serviceSnapshotList = args.Services ?? Array.Empty<ServiceProgress>();
                    foreach (ServiceProgress serviceSnapshot in serviceSnapshotList)
                    {
                        // A linear lookup by exact name; an existing row is updated in place so
                        // its bindings remain attached.
                        ServiceProgressItem? existingService = Services.FirstOrDefault(s => s.ServiceName == serviceSnapshot.ServiceName);
                        if (existingService != null)
                        {
                            existingService.UpdateFrom(serviceSnapshot, TotalImagesOnDisk);
                        }
                        else
                        {
                            // New service discovered - create and add it
                            var newService = new ServiceProgressItem(serviceSnapshot, TotalImagesOnDisk);
                            // A name not seen before gets a new row, initialized with the current
                            // disk total.
                            Services.Add(newService);
                        }
                    }

                    // Remove services that are no longer running
                    var activeNames = (args.Services ?? Array.Empty<ServiceProgress>())
                        .Select(s => s.ServiceName)
                        .ToHashSet();

                    // ToList copies the rows to remove before any removal, so the collection is
                    // not changed while being enumerated. With rows A, B, C and a snapshot of A,
                    // C, D: A and C update, D is added and B is removed.
                    foreach (ServiceProgressItem service in Services.Where(s => !activeNames.Contains(s.ServiceName)).ToList())
                    {
                        Services.Remove(service);
                    }

                    notificationCount = 1; // One batch suppression
                }

                collectionTime.Stop();
                _logger.LogDebug($"[BATCH] Services updated in {collectionTime.ElapsedMilliseconds}ms - Count: {Services.Count}, Notifications: {notificationCount}");

                // Apply folder progress update
                Stopwatch folderStart = Stopwatch.StartNew();
                // Only a non-empty folder list is applied; unlike services, an absent list leaves
                // the existing folder rows in place.
                if (args.FolderProgress != null && args.FolderProgress.Any())
                {
                    ApplyFolderProgressSnapshot(args.FolderProgress, "[BATCH]");

                    folderStart.Stop();
                    _logger.LogDebug($"[BATCH] Folders applied in {folderStart.ElapsedMilliseconds}ms");
                }
                else
                {
                    folderStart.Stop();
                    _logger.LogWarning("⚠️ [BATCH] No folder progress data in snapshot!");
                }

                // Debug messages update (only while the log is not paused)
                if (!IsLogPaused && !string.IsNullOrEmpty(args.DebugMessage))
                {
                    // New messages go to the top and the list is trimmed to the 100 newest inside
                    // one suspended batch.
                    using (DebugMessages.SuspendNotifications())
                    {
                        DebugMessages.Insert(0, $"[{args.Timestamp:HH:mm:ss}] {args.DebugMessage}");
                        while (DebugMessages.Count > 100)
                            DebugMessages.RemoveAt(DebugMessages.Count - 1);
                    }
                }

                // Update commands once at the end of batch processing
                if (!_statsUpdatePending)
                {
                    // Raised after the state has been settled for this tick, together with a
                    // re-query of the toggle's CanExecute.
                    OnPropertyChanged(nameof(ToggleButtonContent));
                    OnPropertyChanged(nameof(ToggleButtonIconGlyph));
                    OnPropertyChanged(nameof(IsToggleButtonEnabled));
                    ToggleProcessingCommand.NotifyCanExecuteChanged();
                }

                snapshotBatchTime.Stop();
                _logger.LogInformation($"✅ [BATCH] Progress snapshot processed in {snapshotBatchTime.ElapsedMilliseconds}ms");
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed; the pending flags were already cleared, so a
            // snapshot that failed is not retried, and the timer keeps running.
            _logger.LogError(ex, "[BATCH] Error in batched UI update");
        }
        finally
        {
            batchStart.Stop();
            _logger.LogDebug($"[BATCH] COMPLETE - Total: {batchStart.ElapsedMilliseconds}ms");
        }
    }

    /// <summary>
    /// Determine UI message when worker is not running.
    /// Message changes based on whether directories are configured.
    /// </summary>
    private void SetUiVisibility()
    {
        // Determine the message based on directory configuration
        int totalDirs = _telemetryService.DatabaseStats.MediaSourceDirectories;
        // Reads the directory count once, before enqueueing; zero directories selects the "not
        // defined" variant.
        bool notDefined = totalDirs == 0;

        // Queue the property update to UI thread to ensure binding updates
        // (DatabaseStats.MediaSourceDirectories might be updated on background thread)
        _dispatcher.TryEnqueue(() =>
        {
            // The two visibility flags are always set as opposites, then raised by name because
            // they are plain properties.
            MediaFoldersNotDefined = notDefined;
            MediaFoldersDefined = !notDefined;
            OnPropertyChanged(nameof(MediaFoldersNotDefined));
            OnPropertyChanged(nameof(MediaFoldersDefined));

            // The message text is assigned only when empty, so later calls reuse it.
            if (string.IsNullOrEmpty(NoMediaFoldersDefinedMessage))
            {
                NoMediaFoldersDefinedMessage = "No media source directories are configured. Please add at least one directory in Settings > Paths to enable processing.";
                OnPropertyChanged(nameof(NoMediaFoldersDefinedMessage));
            }
        });
    }

    /// <summary>
    /// Shows the connected banner only when processing is Running or Paused, then closes it after
    /// five seconds.
    /// </summary>
    public async Task ShowWorkerConnectedBannerIfRunningAsync()
    {
        if (ProcessingState != ServiceOrchestrator.ProcessingState.Running &&
            ProcessingState != ServiceOrchestrator.ProcessingState.Paused)
        {
            return;
        }

        _dispatcher.TryEnqueue(() =>
        {
            IsWorkerConnectedInfoBarOpen = true;
        });

        // ConfigureAwait(false) means the closing assignment may start on a pool thread, hence the
        // second dispatcher enqueue.
        await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);

        _dispatcher.TryEnqueue(() =>
        {
            IsWorkerConnectedInfoBarOpen = false;
        });
    }

    /// <summary>
    /// Initialize on page load - load historical stats and folder progress
    /// </summary>
    public async Task InitializeAsync()
    {
        // Re-navigation fast path: refresh DB stats so MediaFolderDefined state and
        // panorama/hidden counters reflect any configuration changes made while away.
        if (_isInitialized)
        {
            // Re-navigation path: refreshes database counts and visibility without reseeding
            // folders or rescanning.
            try
            {
                await _telemetryService.RefreshDatabaseStatsAsync().ConfigureAwait(false);
                int renavCount = _telemetryService.DatabaseStats.TotalMediaItems;
                if (renavCount != TotalImageCount)
                {
                    // After ConfigureAwait(false) this may run off the UI thread, so the setter is
                    // enqueued; the comparison itself reads TotalImageCount from that thread.
                    _ = _dispatcher.TryEnqueue(() => TotalImageCount = renavCount);
                }

                // Also refresh directory count on re-navigation
                int renavDirs = _telemetryService.DatabaseStats.MediaSourceDirectories;
                if (renavDirs != TotalMediaSourceDirectoriesCount)
                {
                    _ = _dispatcher.TryEnqueue(() => TotalMediaSourceDirectoriesCount = renavDirs);
                }
            }
            catch (Exception ex)
            {
                // A failed refresh is only logged; visibility is still recomputed from whatever
                // stats are current.
                _logger.LogWarning($"[ProcessingProgressViewModel] Re-navigation DB refresh failed: {ex.Message}");
            }
            SetUiVisibility();
            // Returning here skips the seeding, scan and orchestrator initialization that belong
            // only to the first call.
            return;
        }

        _isInitialized = true;
        var initStartTime = Stopwatch.StartNew();
        _logger.LogInformation($"[ProcessingProgressViewModel] 🚀🚀 InitializeAsync STARTED at {DateTime.Now:HH:mm:ss.fff}");

        try
        {
            // Both loading indicators are set before the first await, so the page leaves its
            // loading state immediately.
            IsLoadingHistoricalData = false;
            LoadingStatusMessage = "Ready";

            // Refresh DB stats so panorama/hidden counters and media folder state are current
            try
            {
                // ConfigureAwait(false) can leave the rest of this method off the UI thread, so
                // TotalImageCount is set through the dispatcher, as on the re-navigation path.
                await _telemetryService.RefreshDatabaseStatsAsync().ConfigureAwait(false);
                // Same pattern as the re-navigation path: read the refreshed total, then assign
                // through the dispatcher only when it differs.
                int refreshCount = _telemetryService.DatabaseStats.TotalMediaItems;
                if (refreshCount != TotalImageCount)
                {
                    _ = _dispatcher.TryEnqueue(() => TotalImageCount = refreshCount);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"[ProcessingProgressViewModel] ⚠️ Database stats refresh failed: {ex.Message}");
            }

            // Determine if media folders are configured for user-facing messages
            SetUiVisibility();

            // The timing covers only the foreground steps up to this point; seeding and the
            // background work follow.
            initStartTime.Stop();
            _logger.LogInformation($"[ProcessingProgressViewModel] ✅✅ InitializeAsync COMPLETED in {initStartTime.ElapsedMilliseconds}ms at {DateTime.Now:HH:mm:ss.fff}");

            // Seed folder rows from configured source paths so UI sections show up immediately.
            try
            {
                // Adds a zero-image row for each configured directory so folder sections appear
                // before the scan returns real totals.
                List<MediaSourceDirectoryEntity> configuredDirectories = await _liveGalleryManager.DatabaseService.GetMediaSourceDirectoriesAsync(CancellationToken.None).ConfigureAwait(false);
                _ = _dispatcher.TryEnqueue(() =>
                {
                    using (FolderProgress.SuspendNotifications())
                    {
                        foreach (MediaSourceDirectoryEntity directory in configuredDirectories)
                        {
                            // Paths are compared by exact string equality, so a row already added
                            // by another path is not duplicated.
                            if (!FolderProgress.Any(item => item.FolderPath == directory.Path))
                            {
                                var placeholder = new FolderProcessingProgressItem(directory.Path, 0);
                                FolderProgress.Add(placeholder);
                            }
                        }
                    }

                    // Recomputed after seeding so the folder count and totals reflect the
                    // placeholder rows.
                    RecalculateSummaries();
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"[ProcessingProgressViewModel] ⚠️ Failed to seed source folders before scan: {ex.Message}");
            }

            // Run heavy scans in background with small delay for UI responsiveness
            // The delay ensures the UI has finished rendering before we start background work

            Task.Run(async () =>
            {
                // This task is not awaited: InitializeAsync returns while the delayed scan and
                // statistics load continue, and their failures are only logged.
                try
                {
                    // Small delay ensures UI is ready and rendered first
                    await Task.Delay(500);

                    _logger.LogInformation("[ProcessingProgressViewModel] 🔄 Starting background initialization...");
                    var bgStart = Stopwatch.StartNew();

                    // Scan directories for totals (helps cold start)
                    try
                    {
                        // A failed scan does not stop the orchestrator statistics from loading
                        // next.
                        await ScanDirectoriesForTotalsAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"[ProcessingProgressViewModel] ⚠️ Directory scan failed (non-critical): {ex.Message}");
                    }

                    // Initialize service folder-level statistics from DB
                    await _orchestrator.InitializeStatisticsAsync();

                    // Load DB folder stats into UI
                    // This populates the folder progress bars with persisted progress from the database
                    ProgressSnapshot dbSnapshot = _orchestrator.CreateProgressSnapshot();
                    // Applied through the dispatcher; ApplyFolderProgressSnapshot removes any row
                    // whose path is absent from this snapshot, including seeded or scanned rows.
                    if (dbSnapshot.FolderProgress != null && dbSnapshot.FolderProgress.Any())
                    {
                        _ = _dispatcher.TryEnqueue(() =>
                        {
                            ApplyFolderProgressSnapshot(
                                dbSnapshot.FolderProgress,
                                "[DB-INIT]");
                        });
                    }

                    bgStart.Stop();
                    _logger.LogInformation($"[ProcessingProgressViewModel] ✅ Background initialization completed in {bgStart.ElapsedMilliseconds}ms");
                }
                catch (Exception ex)
                {
                    // Failures in the background work are logged at error level without changing
                    // any bound status text.
                    _logger.LogError($"[ProcessingProgressViewModel] ⚠️ Background initialization failed (non-critical): {ex.Message}");
                }
            });
        }
        catch (Exception ex)
        {
            // Only failures in the foreground steps reach this handler; it leaves a visible error
            // status and writes the error block to the log.
            initStartTime.Stop();
            _logger.LogError($"[ProcessingProgressViewModel] ❌ InitializeAsync FAILED after {initStartTime.ElapsedMilliseconds}ms: {ex.Message}");
            IsLoadingHistoricalData = false;
            LoadingStatusMessage = $"Error loading data: {ex.Message}";

            // Show error alert with timing
            await ShowErrorAlertAsync(ex.Message, initStartTime.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Scan configured directories for total discoverable image count and detailed breakdowns
    /// Critical for showing accurate totals on first run before processing starts
    /// </summary>
    private async Task ScanDirectoriesForTotalsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Resets the scan indicators through the dispatcher because this method runs inside
            // Task.Run.
            _ = _dispatcher.TryEnqueue(() =>
            {
                IsScanningDirectories = true;
                DirectoriesScanned = 0;
                DirectoryScanStatusText = "Preparing folder scan...";
                DirectoryScanSummaryText = string.Empty;
                IsDirectoryScanSummaryVisible = true;
            });
            _logger.LogInformation("[ProcessingProgressViewModel] 🔍 Starting directory scan for totals...");
            var scanStart = Stopwatch.StartNew();

            // Running totals across folders, built from each folder's final summary; extension
            // keys compare case-insensitively.
            int aggregateDiscoverable = 0;
            int aggregateHiddenOrSystem = 0;
            var aggregateExtensions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            List<MediaSourceDirectoryEntity> mediaDirectories = await _liveGalleryManager.DatabaseService.GetMediaSourceDirectoriesAsync(cancellationToken);
            // The total is published before the zero check, so an empty configuration shows zero
            // folders to scan.
            _ = _dispatcher.TryEnqueue(() => TotalDirectoriesToScan = mediaDirectories.Count);
            // With no directories the method returns early; the finally block still clears
            // IsScanningDirectories, and the summary text stays empty.
            if (mediaDirectories.Count == 0)
            {
                _logger.LogInformation("[ProcessingProgressViewModel] No media directories configured to scan");

                return;
            }

            _logger.LogInformation($"[ProcessingProgressViewModel] Found {mediaDirectories.Count} directories to scan");

            // Get license for format checking
            LicenseInfo license = await ((ILicenseService)new LicenseService()).GetLicenseAsync().ConfigureAwait(false);

            // Pre-compute allowed extensions ONCE (avoid expensive per-file allocations)
            var allowedExtensions = FileSystemService.GetSupportedImageFormatsHashset(license.SupportedFormats);

            // Folders are scanned one after another, each streaming partial results to its row.
            foreach (MediaSourceDirectoryEntity directory in mediaDirectories)
            {
                // Cancellation stops before the next folder, and the summary is still built from
                // the folders already scanned.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Copied into a local so that every queued lambda for this folder refers to the
                // same path.
                string dirPath = directory.Path;
                try
                {
                    // These assignments are enqueued to the dispatcher, like the per-summary
                    // updates below.
                    _ = _dispatcher.TryEnqueue(() =>
                    {
                        LoadingStatusMessage = $"Scanning {Path.GetFileName(dirPath)}...";
                        // DirectoriesScanned is read when the callback runs, so increments queued
                        // earlier are included: the second of three folders shows "(2/3)".
                        DirectoryScanStatusText = $"Scanning {Path.GetFileName(dirPath)} ({DirectoriesScanned + 1}/{TotalDirectoriesToScan})...";
                    });

                    // Pre-filter BEFORE enumeration using allowedExtensions and exclusion patterns
                    // Stream directory summary — stop blocking and yield per-folder (progressive UI)
                    SourceFolderSummary? lastSummary = null;
                    // Each yielded summary is treated as a running total: the row shows its
                    // DiscoverableImageFiles, and only the last one is added to the aggregates.
                    await foreach (SourceFolderSummary summary in FileSystemService.StreamSourceFolderSummaryAsync(dirPath, allowedExtensions, _logger, cancellationToken))
                    {
                        lastSummary = summary;

                        // Update folder progress row as results arrive (live, not batch-at-end)
                        // Guard: scan results on background thread must marshal to UI since
                        // collection is also touched by initialization and snapshot updates.
                        _ = _dispatcher.TryEnqueue(() =>
                        {
                            // Partial results update only the folder's image total; summaries are
                            // not recalculated until the folder completes.
                            UpdateFolderProgressWithScanResult(dirPath, summary.DiscoverableImageFiles, isComplete: false);
                            LoadingStatusMessage = $"Scanning {Path.GetFileName(dirPath)}... {summary.DiscoverableImageFiles:N0} images";

                            // Update the inline indicator with current folder details
                            DirectoryScanStatusText = $"Scanning {Path.GetFileName(dirPath)}... {summary.DiscoverableImageFiles:N0} images ({summary.PercentageComplete:F0}%)";
                        });
                    }

                    // A folder whose stream yields nothing adds nothing to the aggregates and does
                    // not advance DirectoriesScanned.
                    if (lastSummary is not null)
                    {
                        aggregateDiscoverable += lastSummary.DiscoverableImageFiles;
                        aggregateHiddenOrSystem += lastSummary.HiddenOrSystemImageFiles;

                        // Merges extension counts; with the case-insensitive dictionary, ".JPG" 10
                        // and ".jpg" 5 combine into one entry of 15.
                        foreach (KeyValuePair<string, int> kvp in lastSummary.ImagesByExtension)
                        {
                            if (aggregateExtensions.TryGetValue(kvp.Key, out int existing))
                            {
                                aggregateExtensions[kvp.Key] = existing + kvp.Value;
                            }
                            else
                            {
                                aggregateExtensions[kvp.Key] = kvp.Value;
                            }
                        }

                        // Completion writes the final total, recalculates summaries and advances
                        // the scanned counter in one UI callback.
                        _ = _dispatcher.TryEnqueue(() =>
                        {
                            UpdateFolderProgressWithScanResult(dirPath, lastSummary.DiscoverableImageFiles, isComplete: true);
                            DirectoriesScanned++;
                            DirectoryScanStatusText = $"Scanned {DirectoriesScanned}/{TotalDirectoriesToScan} folders";
                        });


                        _logger.LogInformation($"[ProcessingProgressViewModel] ✅ Scanned {dirPath}: {lastSummary.DiscoverableImageFiles:N0} images in {lastSummary.ScanDurationSeconds:F1}s");
                    }
                }
                catch (Exception ex)
                {
                    // The per-folder catch lets the loop continue with the next folder.
                    _logger.LogWarning($"[ProcessingProgressViewModel] ⚠️ Failed to scan {dirPath}: {ex.Message}");
                    // A folder that fails still counts as scanned, so the counter reaches the
                    // total; it is increased through the dispatcher, as in the success path.
                    _ = _dispatcher.TryEnqueue(() => DirectoriesScanned++);
                }
            }

            scanStart.Stop();
            _logger.LogInformation($"[ProcessingProgressViewModel] ✅ Directory scan complete: {DirectoriesScanned}/{TotalDirectoriesToScan} in {scanStart.Elapsed.TotalSeconds:F1}s");
            // Built on the scanning thread from the local aggregates, then published with the
            // final status in one callback.
            string summaryText = BuildDirectoryScanSummaryText(aggregateDiscoverable, aggregateHiddenOrSystem, aggregateExtensions);
            _ = _dispatcher.TryEnqueue(() =>
            {
                LoadingStatusMessage = "Directory scan complete";
                DirectoryScanStatusText = "Folder scan complete";
                DirectoryScanSummaryText = summaryText;
                IsDirectoryScanSummaryVisible = true;
            });
        }
        catch (Exception ex)
        {
            // Reached when something outside the per-folder try fails, such as reading the
            // directory list.
            _logger.LogError($"[ProcessingProgressViewModel] ❌ Directory scan failed: {ex.Message}");
            _ = _dispatcher.TryEnqueue(() =>
            {
                LoadingStatusMessage = $"Directory scan failed: {ex.Message}";
                DirectoryScanStatusText = "Folder scan failed";
                DirectoryScanSummaryText = string.Empty;
                IsDirectoryScanSummaryVisible = true;
            });
        }
        finally
        {
            // Runs on every exit path, including the early return and cancellation, so the
            // scanning indicator is always cleared.
            _ = _dispatcher.TryEnqueue(() => IsScanningDirectories = false);
        }
    }

    /// <summary>
    /// Builds the one-line scan summary: 1,000 discoverable, 12 hidden and {jpg: 700, png: 300}
    /// give "1,000 images discoverable · 12 hidden · jpg 70%".
    /// </summary>
    private static string BuildDirectoryScanSummaryText(
        int discoverableImages,
        int hiddenImages,
        IReadOnlyDictionary<string, int> imagesByExtension)
    {
        // On an empty dictionary FirstOrDefault returns the default pair, whose key is null and
        // value is zero.
        KeyValuePair<string, int> topFormat = imagesByExtension
            .OrderByDescending(kvp => kvp.Value)
            .FirstOrDefault();

        // Both guards avoid dividing by zero and keep an empty format list at 0%.
        double topFormatPercentage = discoverableImages > 0 && topFormat.Value > 0
            ? (topFormat.Value / (double)discoverableImages) * 100d
            : 0d;

        // With no top format the label is omitted, leaving only the counts.
        string topFormatLabel = string.IsNullOrEmpty(topFormat.Key)
            ? string.Empty
            : $" · {topFormat.Key} {topFormatPercentage:F0}%";

        return $"{discoverableImages:N0} images discoverable · {hiddenImages:N0} hidden{topFormatLabel}";
    }

    /// <summary>
    /// Update folder progress item with scan results.
    /// For scan updates (isComplete = false), only updates TotalImagesInFolder - does NOT recalculate summaries.
    /// For scan completion (isComplete = true), adds the item and recalculates summaries.
    /// </summary>
    private void UpdateFolderProgressWithScanResult(string folderPath, int totalImages, bool isComplete)
    {
        // Exact path match; the row is either updated in place or created, never replaced.
        FolderProcessingProgressItem? existing = FolderProgress.FirstOrDefault(f => f.FolderPath == folderPath);
        if (existing is not null)
        {
#pragma warning disable MVVMTK0034
            // Assigns only on change, so repeated identical partial results raise no notification.
            if (existing.TotalImagesInFolder != totalImages)
            {
                existing.TotalImagesInFolder = totalImages;
            }
#pragma warning restore MVVMTK0034
#pragma warning disable IDE0055 // Fix formatting
        }
        else
        {
            // A folder the scan reaches before any seed or snapshot gets a new row with the
            // scanned total.
            var newItem = new FolderProcessingProgressItem(folderPath, totalImages);
            FolderProgress.Add(newItem);
        }
#pragma warning restore IDE0055 // Fix formatting

        // Only recalculate summaries when scan is complete (not on every line!)
        if (isComplete)
        {
            RecalculateSummaries();
        }
    }

    /// <summary>
    /// Toggle between start and stop all services
    /// </summary>
    private async Task ToggleProcessingAsync()
    {
        // Starting and Stopping fall through both branches, so a toggle during a transition does
        // nothing.
        if (ProcessingState == ServiceOrchestrator.ProcessingState.Stopped)
        {
            await StartProcessingAsync();
        }
        else if (ProcessingState == ServiceOrchestrator.ProcessingState.Running || ProcessingState == ServiceOrchestrator.ProcessingState.Paused)
        {
            await StopProcessingAsync();
        }
    }

    /// <summary>
    /// Start all services
    /// </summary>
    private async Task StartProcessingAsync()
    {
        // Set synchronously so the toggle disables at once and stale Stopped snapshots are ignored
        // until the worker reports Running.
        ProcessingState = ServiceOrchestrator.ProcessingState.Starting;
        try
        {
            _logger.LogInformation("[ProcessingProgressViewModel] Starting all services");
            // Local log entries are inserted regardless of IsLogPaused, which only gates messages
            // from snapshots.
            DebugMessages.Insert(0, $"[{DateTime.Now:HH:mm:ss}] Starting all services...");

            // Network I/O off UI thread. Then fire-and-forget; worker writes PID and stats; we read both. Response via IPC.

            _ = Task.Run(async () =>
            {
                // The send runs on a pool thread and is not awaited, so this method returns
                // immediately; success shows up only as a later snapshot reporting Running.
                try
                {
                    await _ipcClient.SendCommandAsync(new CommandDto { Type = CommandType.Start }).ConfigureAwait(false);
                }
                catch (InvalidOperationException ex)
                {
                    // Both failure branches return the state to Stopped through the dispatcher,
                    // which re-enables the toggle.
                    _logger.LogError(ex, "[ProcessingProgressViewModel] Failed to start");

                    _ = _dispatcher.TryEnqueue(() =>
                    {
                        ProcessingState = ServiceOrchestrator.ProcessingState.Stopped;
                        DebugMessages.Insert(0, $"[{DateTime.Now:HH:mm:ss}] ERROR: {ex.Message}");
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[ProcessingProgressViewModel] StartAllServicesAsync failed");

                    _ = _dispatcher.TryEnqueue(() =>
                    {
                        ProcessingState = ServiceOrchestrator.ProcessingState.Stopped;
                        DebugMessages.Insert(0, $"[{DateTime.Now:HH:mm:ss}] ERROR: Failed to start - {ex.Message}");
                    });
                }
            });
        }
        catch (Exception ex)
        {
            // Covers only failures before the background send starts.
            ProcessingState = ServiceOrchestrator.ProcessingState.Stopped;
            _logger.LogError(ex, "[ProcessingProgressViewModel] Failed to initiate processing start");
            DebugMessages.Insert(0, $"[{DateTime.Now:HH:mm:ss}] ERROR: Failed to initiate start - {ex.Message}");
        }
    }

    /// <summary>
    /// Stop all services
    /// </summary>
    private async Task StopProcessingAsync()
    {
        // Kept so a failed stop can restore the state that was shown before.
        ServiceOrchestrator.ProcessingState previousState = ProcessingState;
        // Stopping makes both the IPC handler and the tick ignore Running or Paused snapshots that
        // arrive during shutdown.
        ProcessingState = ServiceOrchestrator.ProcessingState.Stopping;
        try
        {
            _logger.LogInformation("[ProcessingProgressViewModel] Stopping all services");
            DebugMessages.Insert(0, $"[{DateTime.Now:HH:mm:ss}] Stopping all services...");
            await _ipcClient.SendCommandAsync(new CommandDto { Type = CommandType.Stop });
            // Polls every 100 ms for up to three seconds; the await yields the UI thread, so the
            // IPC handler can set Stopped meanwhile. A Stopped snapshot at 1.2 s ends the loop on
            // the next poll.
            DateTime stopDeadlineUtc = DateTime.UtcNow.AddSeconds(3);
            while (ProcessingState != ServiceOrchestrator.ProcessingState.Stopped && DateTime.UtcNow < stopDeadlineUtc)
            {
                await Task.Delay(100);
            }

            // After the timeout the worker process is ended only if it is still running; otherwise
            // the state is set to Stopped directly.
            if (ProcessingState != ServiceOrchestrator.ProcessingState.Stopped && _workerController.IsWorkerRunning)
            {
                // After the timeout the worker is ended directly, and the state is forced to
                // Stopped.
                _logger.LogWarning("[ProcessingProgressViewModel] Stop command timeout; force-stopping worker process.");
                await _workerController.StopWorkerAsync();
                ProcessingState = ServiceOrchestrator.ProcessingState.Stopped;
                DebugMessages.Insert(0, $"[{DateTime.Now:HH:mm:ss}] Worker force-stopped after stop timeout.");
            }
            else if (ProcessingState == ServiceOrchestrator.ProcessingState.Stopping)
            {
                // When the worker is not running but no Stopped snapshot arrived, the state is set
                // directly so the toggle does not stay in Stopping.
                ProcessingState = ServiceOrchestrator.ProcessingState.Stopped;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ProcessingProgressViewModel] Stop failed");
            // Restores the previous state through the dispatcher.
            _ = _dispatcher.TryEnqueue(() => ProcessingState = previousState);
        }
    }

    /// <summary>
    /// Changes the priority locally first and then tells the worker; requesting the current
    /// priority does nothing.
    /// </summary>
    public async Task SetPriorityAsync(ProcessingPriority priority)
    {
        if (priority == CurrentPriority)
            return;

        // Set before the send; on failure the new local value remains until a later snapshot
        // reports the worker's priority.
        CurrentPriority = priority;
        try
        {
            // The priority travels as its enum member name in the payload string.
            await _ipcClient.SendCommandAsync(new CommandDto { Type = CommandType.SetPriority, Payload = priority.ToString() }).ConfigureAwait(false);
            _logger.LogInformation($"[ProcessingProgressViewModel] Priority changed to {priority}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ProcessingProgressViewModel] Failed to send SetPriority command");
        }
    }

    /// <summary>
    /// Show alert when loading completes
    /// </summary>
    private async Task ShowLoadCompleteAlertAsync(long totalMs, int folderCount)
    {
        // Writes the completion block to the log only and completes synchronously.
        _logger.LogInformation($"""


🎯🎯 FOLDER STATISTICS INITIALIZATION COMPLETE! 🎯🎯
Time: {totalMs}ms
Folders: {folderCount}
Combinations: {FolderProgress.Count}


""");
        await Task.CompletedTask;
    }

    /// <summary>
    /// Show alert when error occurs
    /// </summary>
    private async Task ShowErrorAlertAsync(string errorMessage, long totalMs)
    {
        // Like the completion alert, this only writes to the log.
        _logger.LogError($"""


❌❌ INITIALIZATION FAILED! ❌❌
Time: {totalMs}ms
Error: {errorMessage}


""");
        await Task.CompletedTask;
    }

    /// <summary>
    /// Shows a modal dialog with the message and a button that copies it to the clipboard; failures
    /// are logged, never thrown.
    /// </summary>
    private async Task ShowConfigurationErrorAlertAsync(string title, string message)
    {
        try
        {
            _logger.LogWarning($"[ProcessingProgressViewModel] Configuration Error: {title} - {message}");

            // Dialog construction must run on the UI thread; the async lambda catches its own
            // exceptions because the dispatcher does not observe the returned task.
            _ = _dispatcher.TryEnqueue(async () =>
            {
                try
                {
                    WindowEx appWindow = App.MainWindow;
                    // A ContentDialog needs a XamlRoot, so without a main window content root the
                    // alert is skipped and logged.
                    if (appWindow?.Content?.XamlRoot == null)
                    {
                        _logger.LogWarning("[ProcessingProgressViewModel] Cannot show alert - XamlRoot is null");
                        return;
                    }

                    var panel = new StackPanel { Spacing = 12 };

                    var textBlock = new TextBlock
                    {
                        Text = message,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 480
                    };

                    var copyButton = new Button
                    {
                        Content = "Copy Message",
                        HorizontalAlignment = HorizontalAlignment.Right,
                        MinWidth = 140
                    };

                    // Copies the message text through a DataPackage; clipboard failures are logged
                    // and the dialog stays open.
                    RoutedEventHandler copyHandler = (_, _) =>
                    {
                        try
                        {
                            var dataPackage = new DataPackage();
                            dataPackage.SetText(message);
                            Clipboard.SetContent(dataPackage);
                        }
                        catch (Exception copyEx)
                        {
                            _logger.LogError($"[ProcessingProgressViewModel] Failed to copy error text: {copyEx.Message}");
                        }
                    };
                    copyButton.Click += copyHandler;

                    panel.Children.Add(textBlock);
                    panel.Children.Add(copyButton);

                    var dialog = new ContentDialog
                    {
                        Title = title,
                        Content = panel,
                        CloseButtonText = "OK",
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = appWindow.Content.XamlRoot,
                    };

                    // Exceptions from ShowAsync, such as when another ContentDialog is already
                    // open, fall into the catch below.
                    _ = await dialog.ShowAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError($"[ProcessingProgressViewModel] Error showing configuration error dialog: {ex.Message}");
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError($"[ProcessingProgressViewModel] Error enqueuing configuration error dialog: {ex.Message}");
        }
    }

    /// <summary>
    /// Shared routine to apply folder progress items to the UI.
    /// Receives a pre-materialized snapshot of folder rows (works for both IPC and DB paths) and updates
    /// the ForEach-bound collection by adding new items or refreshing existing items in place.
    /// </summary>
    private void ApplyFolderProgressSnapshot(
        IReadOnlyList<FolderProcessingProgress> folderRows,
        string logTag)
    {
        // Groups rows by folder, updates or adds one item per folder, removes items for folders
        // not in the snapshot, then recalculates summaries.
        _logger.LogDebug($"{logTag} Applying {folderRows.Count} folder progress rows...");

        // Group by folder path to handle multiple services per folder
        IEnumerable<IGrouping<string, FolderProcessingProgress>> foldersGrouped = folderRows.GroupBy(fp => fp.FolderPath);

        int updatedCount = 0;
        int addedCount = 0;

        // The using declaration keeps notifications suspended until the method ends, after
        // RecalculateSummaries has run.
        using var folderNotificationSuppression = FolderProgress.SuspendNotifications();
        foreach (IGrouping<string, FolderProcessingProgress>? folderGroup in foldersGrouped)
        {
            string folderPath = folderGroup.Key;
            // The folder total is taken from the group's first row: rows (A, Thumbnail, 500), (A,
            // MetaData, 500) and (B, Thumbnail, 80) give folder A 500 images and folder B 80.
            int totalImagesInFolder = folderGroup.First().TotalImagesInFolder;

            FolderProcessingProgressItem? existing = FolderProgress.FirstOrDefault(f => f.FolderPath == folderPath);

            if (existing != null)
            {
                // Existing items receive the whole group, so one folder row reflects every service
                // reported for it.
                existing.UpdateFrom(folderGroup);
                updatedCount++;
            }
            else
            {
                var newFolder = new FolderProcessingProgressItem(folderPath, totalImagesInFolder);
                // New items get the full group as well, so a new row starts with all of its
                // service counts.
                newFolder.UpdateFrom(folderGroup);
                FolderProgress.Add(newFolder);
                addedCount++;
            }
        }

        // Remove folders that are no longer active
        var activeFolders = folderRows.Select(fp => fp.FolderPath).ToHashSet();
        // The removal list is materialized before removing, so FolderProgress is not modified
        // while being enumerated.
        List<FolderProcessingProgressItem>? removedItems = FolderProgress.Where(f => !activeFolders.Contains(f.FolderPath)).ToList();
        foreach (FolderProcessingProgressItem? item in removedItems)
        {
            FolderProgress.Remove(item);
        }

        _logger.LogDebug($"{logTag} Folders applied — Updated: {updatedCount}, Added: {addedCount}, Removed: {removedItems.Count}, Total: {FolderProgress.Count}");

        RecalculateSummaries();
    }

    /// <summary>
    /// Recalculate all summary counts from folder progress data
    /// </summary>
    private void RecalculateSummaries()
    {
        // Every total is rebuilt from scratch on each call; nothing accumulates between calls.
        _totalMetaDataCount = 0;
        _totalThumbnailCount = 0;
        _totalFacialRecognitionCount = 0;
        _totalFaceIdentityResolutionCount = 0;
        _totalProcessedAllFolders = 0;
        _totalImagesAllFolders = 0;

        // Distinct folder paths, so TotalFoldersCount counts each path once even if the collection
        // held it twice.
        var foldersWithData = new HashSet<string>();
        foreach (FolderProcessingProgressItem? folder in FolderProgress)
        {
            // Three services are summed by literal name through GetServiceCount and thumbnails
            // through a dedicated property.
            _totalMetaDataCount += folder.GetServiceCount("MetaDataService");
            _totalThumbnailCount += folder.ThumbnailServiceCount;
            _totalFacialRecognitionCount += folder.GetServiceCount("FacialRecognitionService");
            _totalFaceIdentityResolutionCount += folder.GetServiceCount("FaceIdentityResolutionService");
            _totalProcessedAllFolders += folder.TotalProcessedAcrossServices;

            _totalImagesAllFolders += folder.TotalImagesInFolder;

            // One entry per folder so TotalFoldersCount counts distinct folders.
            foldersWithData.Add(folder.FolderPath);
        }
        _totalFoldersCount = foldersWithData.Count;

        // OVERALL PERCENTAGE = Actual Work Done / Expected Work Total
        // Actual Work Done = Σ(processed across services)
        // Expected Work Total = Σ(images in folder × number of services in that folder)
        long actualWorkDone = 0;
        long expectedWorkTotal = 0;

        // A second pass builds the weighted percentage from the same rows.
        foreach (FolderProcessingProgressItem? folder in FolderProgress)
        {
            var activeServicesInFolder = folder.ServiceProcessedCounts.Count;
            // Folders with no images or no reporting services are skipped; folder A with 500
            // images, 2 services and 600 processed adds 600 done and 1,000 expected.
            if (folder.TotalImagesInFolder > 0 && activeServicesInFolder > 0)
            {
                actualWorkDone += folder.TotalProcessedAcrossServices;
                expectedWorkTotal += (long)folder.TotalImagesInFolder * activeServicesInFolder;
            }
        }

        // Sums are kept in long and clamped to int.MaxValue before the cast, so very large totals
        // cannot wrap to negative values.
        double overallPercentage = FolderProcessingProgressItem.CalculatePercentage(
            (int)Math.Min(expectedWorkTotal, int.MaxValue),
            (int)Math.Min(actualWorkDone, int.MaxValue));
        // Invariant culture fixes the decimal point, e.g. 60.5 becomes "60.50%" in any locale.
        _overallPercentageComplete = $"{overallPercentage.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}%";

        // Notify all UI bindings of changes
        OnPropertyChanged(nameof(TotalMetaDataCount));
        // The backing fields are plain, so every total is raised by name once the recalculation is
        // complete.
        OnPropertyChanged(nameof(TotalThumbnailCount));
        OnPropertyChanged(nameof(TotalFacialRecognitionCount));
        OnPropertyChanged(nameof(TotalFaceIdentityResolutionCount));
        OnPropertyChanged(nameof(TotalProcessedAllFolders));
        OnPropertyChanged(nameof(TotalImagesAllFolders));
        OnPropertyChanged(nameof(TotalFoldersCount));
        OnPropertyChanged(nameof(OverallPercentageComplete));
    }

    /// <summary>
    /// Refresh log command - re-enables log updates
    /// </summary>
    private void RefreshLog()
    {
        // Unpauses the log so messages from later snapshots are inserted, and records a marker
        // line.
        IsLogPaused = false; // Re-enable log updates
        _logger.LogInformation("[ProcessingProgressViewModel] Log refresh requested - updates will resume");

        using var debugMessageNotificationSuppression = DebugMessages.SuspendNotifications();
        DebugMessages.Insert(0, $"[{DateTime.Now:HH:mm:ss}] Log refresh enabled - showing real-time updates");
    }

    /// <summary>
    /// Indexed against discovered, e.g. "12,345 / 20,000"; raised when either TotalImageCount or
    /// TotalImagesOnDisk changes.
    /// </summary>
    public string IndexedVsDiscoveredDisplay => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        "{0:N0} / {1:N0}",
        TotalImageCount,
        TotalImagesOnDisk);

    /// <summary>
    /// Finalizer that detaches the telemetry and progress handlers and stops the batching timer,
    /// using only references set in the constructor.
    /// </summary>
    ~ProcessingProgressViewModel()
    {
        if (_telemetryService != null)
        {
            _telemetryService.StatsChanged -= OnStatsChanged;
        }

        if (_ipcClient != null)
        {
            _ipcClient.ProgressUpdateReceived -= OnIpcProgressUpdateReceived;
        }

        if (_uiUpdateTimer != null)
        {
            _logger.LogDebug("[ProcessingProgressViewModel] Stopping UI update timer in destructor");
            _uiUpdateTimer.Stop();
            _uiUpdateTimer.Tick -= OnUiUpdateTimerTick;
        }
    }
}
