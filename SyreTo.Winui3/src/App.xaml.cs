/*
 * Bootstraps the WinUI application and is the static entry point other code uses to reach its
 * services. The constructor starts timing and logging, reads whether the app is in setup mode, and
 * hooks four global exception sources. OnLaunched builds the DI host, initialises
 * LiveGalleryManager unless in setup mode, creates the window and shell, runs activation, connects
 * the IPC client to the worker and shows the window. FinaliseSetup leaves setup mode: it loads
 * settings, re-initialises the logger, clears IsSetupMode, rebuilds the host, initialises the
 * manager, reconnects IPC and rebuilds the shell on the UI thread. GetService only works after
 * RebuildHostAsync has built a host, and StartProcessing launches the worker and sends it a Start
 * command once IPC connects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SyreTo.Core.Services;
using SyreTo.Winui3.Contracts.Services;
using SyreTo.Core.Services.Ingestion;
using SyreTo.Winui3.Infrastructure;
using SyreTo.Winui3.Views; // Needed for ShellPage
using SyreTo.Winui3.ViewModels; // Needed for ShellViewModel
using SyreTo.Winui3.Services; // GalleryNavigationContext
using Microsoft.UI.Xaml;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using WinRT;
using SyreTo.Core.Logging;
using SyreTo.Core.Configuration;
using SyreTo.Core.Ipc;

#pragma warning disable CA1416

namespace SyreTo.Winui3;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{
    // ====================================================================
    // ⚡ ABSOLUTE GLOBAL START STOPWATCH
    // Constructed at type-initialisation; set before any user code runs.
    // ====================================================================
    internal static readonly Stopwatch GlobalStartupStopwatch = Stopwatch.StartNew();

    /// <summary>
    /// Set to true only by RebuildHostAsync and never cleared in this file; GetService throws while
    /// it is false.
    /// </summary>
    private bool _hostInitialized;
    /// <summary>
    /// Static backing field for IsSetupMode, shared across the process; assign through the property
    /// so SetupModeChanged fires.
    /// </summary>
    private static bool isSetupMode = false;

    /// <summary>
    /// Raised when setup mode changes.
    /// </summary>
    public static event EventHandler<bool>? SetupModeChanged;


    /// <summary>
    /// Replaced by RebuildHostAsync, which disposes the previous host first, so services resolved
    /// from an older host must not be kept past a rebuild.
    /// </summary>
    public IHost Host
    {
        get; private set;
    }

    /// <summary>
    /// Indicates whether application initialization has completed.
    /// </summary>
    public static bool IsInitializationComplete { get; internal set; } = false;

    /// <summary>
    /// Represents 'Setup Mode' of the application. Detected at startup
    /// via <see cref="LiveGallerySettingsService.IsSetupMode"/>. When
    /// <c>true</c>, startup tasks that might create databases or run the
    /// worker should be skipped. Any consumer can subscribe to
    /// <see cref="SetupModeChanged"/> to react when the first-run wizard
    /// completes.
    /// </summary>
    public static bool IsSetupMode
    {
        get
        {
            return isSetupMode;
        }
        private set
        {
            // The event fires only on a real change: setting false while already false raises
            // nothing, while FinaliseSetup moving true to false raises it with false.
            if (isSetupMode != value)
            {
                isSetupMode = value;
                // Sender is null because the property and event are static.
                SetupModeChanged?.Invoke(null, isSetupMode);
            }
        }
    }

    /// <summary>
    /// In this file only LoadSettingsAsync assigns the backing field, which happens during
    /// FinaliseSetup, so this can return null before then.
    /// </summary>
    public static LiveGallerySettings LiveGallerySettings
    {
        get
        {
            return _loadedSettings;
        }
    }

    private static LiveGallerySettings _loadedSettings = null;

    /// <summary>
    /// Created in OnLaunched only when still null, so a repeated launch reuses the existing window.
    /// </summary>
    public static WinUIEx.WindowEx? MainWindow { get; private set; }
    public static Microsoft.UI.Xaml.UIElement? AppTitlebar { get; set; }

    public App()
    {
        try
        {
            // Measures time since the App type was initialised, which is when
            // GlobalStartupStopwatch started.
            LoggerManager.LogMessage($"⚡⚡⚡ ABSOLUTE START: {GlobalStartupStopwatch.ElapsedMilliseconds}ms since process began");
            LoggerManager.LogMessage("⚡ App.ctor start");
            LoggerManager.LogApplicationLaunch();

            // Read before anything else, so later startup steps in OnLaunched can branch on it;
            // handlers subscribed after this line do not see this first change.
            IsSetupMode = Core.Services.LiveGallerySettingsService.IsSetupMode();

            // Handlers are attached before InitializeComponent so failures in the rest of startup
            // are reported through these paths.
            this.UnhandledException += LifecycleEventHandler.App_UnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            Windows.ApplicationModel.Core.CoreApplication.UnhandledErrorDetected += CoreApplication_UnhandledErrorDetected;

            this.InitializeComponent();
            LoggerManager.LogMessage($"⚡ InitializeComponent complete [{GlobalStartupStopwatch.ElapsedMilliseconds}ms from start]");


            LiveGalleryLogger.Instance?.LogInformation("Custom logger initialized with full settings");

            // At this point _loadedSettings holds the static field's current value;
            // LoadSettingsAsync has not run yet in this startup path.
            LoggerManager.TryInitializeCustomLogger(_loadedSettings, string.Empty);

            LoggerManager.LogApplicationLaunch();

            LifecycleEventHandler.AttachDiagnosticHandlers();

            LoggerManager.LogMessage($"⚡ App.ctor end [{GlobalStartupStopwatch.ElapsedMilliseconds}ms from absolute start]");
        }
        catch (Exception ex)
        {
            // Writes the exception to a file next to the executable before trying the logger, so a
            // record survives even if logging fails; the file is overwritten each time and the
            // rethrow still stops construction.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "AppCtorException.txt"), ex.ToString());
            LoggerManager.LogMessage($"❌ App.ctor exception: {ex}");
            throw;
        }
    }

    /// <summary>
    /// ExceptionObject is typed object and may not be an Exception, so ex can be null; LogError is
    /// skipped then, but the disk write still runs with null and the runtime's IsTerminating flag.
    /// </summary>
    private static void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        // Every step is wrapped so a logging failure cannot throw out of the global handler
        // itself.
        try
        {
            var ex = e.ExceptionObject as Exception;
            const string component = "AppDomain.CurrentDomain.UnhandledException";
            LoggerManager.LogMessage($"❌ {component}: {ex?.Message}");
            if (ex != null)
            {
                LiveGalleryLogger.Instance?.LogError(ex, component);
            }

            GlobalExceptionHandler.WriteExceptionToDisk(ex, component, e.IsTerminating);
        }
        catch (Exception logEx)
        {
            LoggerManager.LogMessage($"❌ Failed to log CurrentDomain_UnhandledException: {logEx}");
        }
    }

    /// <summary>
    /// Logs and persists an exception from a faulted task nobody awaited, such as the
    /// fire-and-forget StartWorkerAsync call in StartProcessing.
    /// </summary>
    private static void TaskScheduler_UnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            var ex = e.Exception;
            const string component = "TaskScheduler.UnobservedTaskException";
            LoggerManager.LogMessage($"❌ {component}: {ex?.Message}");
            LiveGalleryLogger.Instance?.LogError(ex, component);

            GlobalExceptionHandler.WriteExceptionToDisk(ex, component, isTerminating: false);

            // Marks the exception observed after logging, so the runtime does not escalate it
            // further.
            e.SetObserved();
        }
        catch (Exception logEx)
        {
            LoggerManager.LogMessage($"❌ Failed to log TaskScheduler_UnobservedTaskException: {logEx}");
        }
    }

    /// <summary>
    /// The event args give no exception object here, so null is written and the error is recorded
    /// as terminating.
    /// </summary>
    private static void CoreApplication_UnhandledErrorDetected(object? sender, Windows.ApplicationModel.Core.UnhandledErrorDetectedEventArgs e)
    {
        try
        {
            const string component = "CoreApplication.UnhandledErrorDetected - XAML/native runtime error";
            LoggerManager.LogMessage($"❌ {component}");
            GlobalExceptionHandler.WriteExceptionToDisk(null, component, isTerminating: true);
        }
        catch (Exception logEx)
        {
            LoggerManager.LogMessage($"❌ Failed to log CoreApplication_UnhandledErrorDetected: {logEx}");
        }
    }


    /// <summary>
    /// Resolves the settings service from the current host, so the host must already be built; a
    /// null result after loading throws, which aborts FinaliseSetup before setup mode is cleared.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        var settingsService = GetService<Core.Services.LiveGallerySettingsService>();
        await settingsService.LoadAsync().ConfigureAwait(false);
        _loadedSettings = settingsService.CurrentSettings;
        if (_loadedSettings is null)
        {
            throw new InvalidOperationException("Settings file not found during FinaliseSetup.");
        }
    }


    private async Task UpdateDiagnosticsAndLoggerAsync()
    {
        await LoggerManager.EnsureLoggerInitialized(force: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing if no window exists; otherwise the UI work is queued on the window's dispatcher
    /// so it runs on the UI thread whichever thread FinaliseSetup continues on.
    /// </summary>
    private void RecreateShell()
    {
        if (MainWindow is not null)
        {
            MainWindow.DispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    // Builds a fresh ShellPage from the rebuilt host's ShellViewModel, replacing
                    // the setup-time content entirely.
                    var shellPage = new Views.ShellPage(GetService<Winui3.ViewModels.ShellViewModel>());
                    MainWindow.Content = shellPage;

                    var themeService = GetService<Contracts.Services.IThemeService>();
                    // The theme service is pointed at the new root because the old content it was
                    // initialised with has just been replaced.
                    if (MainWindow.Content is FrameworkElement root)
                    {
                        themeService.Initialize(root);
                    }

                    // Switches the title bar out of its setup-mode appearance to match IsSetupMode
                    // now being false.
                    GetService<Winui3.Services.TitleBarService>().SetSetupMode(false);

                    // Navigate to the main dashboard
                    var navService = GetService<Winui3.Contracts.Services.INavigationService>();
                    navService.NavigateTo(typeof(Winui3.ViewModels.MainViewModel).FullName!, null, true);
                }
                catch (Exception ex)
                {
                    LoggerManager.LogMessage($"Error recreating shell after setup: {ex}");
                    // This rethrow happens inside the dispatcher callback, so it does not reach
                    // FinaliseSetup, which has already returned.
                    throw;
                }
            });
        }
    }
    /// <summary>
    /// Order matters: settings load through the old host, IsSetupMode is cleared and
    /// SetupModeChanged raised before the rebuild, and the manager and IPC client used afterwards
    /// come from the new host.
    /// </summary>
    public static async Task FinaliseSetup()
    {
        // Fails fast when Application.Current is not this App type, since every later step needs
        // the instance.
        var app = Application.Current as App ?? throw new InvalidOperationException("Application.Current is not an App instance.");
        await app.LoadSettingsAsync();

        await app.UpdateDiagnosticsAndLoggerAsync();

        IsSetupMode = false;

        // Rebuild the host with updated settings so real services are available
        await app.RebuildHostAsync();

        // Initialises the manager from the rebuilt host; the one in the disposed host is no longer
        // used.
        await GetService<LiveGalleryManager>().InitializeAsync();
        ConnectIpcClient();

        app.RecreateShell();


        LoggerManager.LogMessage("FinaliseSetup completed successfully");
    }

    /// <summary>
    /// Runs synchronously despite the Task signature; between Dispose and reassignment Host still
    /// refers to the disposed instance.
    /// </summary>
    private Task RebuildHostAsync()
    {
        // Dispose existing host
        Host?.Dispose();

        // Build new host using the static method
        Host = Infrastructure.HostBuilderService.BuildHost();

        // Stays true across rebuilds, so GetService from here on resolves from whichever host is
        // current.
        _hostInitialized = true;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Resolves T from the current host and fails loudly: a non-App Application.Current or an
    /// unbuilt host gives InvalidOperationException, an unregistered type gives ArgumentException.
    /// </summary>
    public static T GetService<T>()
        where T : class
    {
        if (Application.Current is not App app)
        {
            throw new InvalidOperationException("Application.Current is not an App instance.");
        }

        // The host is built in OnLaunched before any window is activated
        if (!app._hostInitialized || app.Host == null)
        {
            LoggerManager.LogMessage("⚠️ GetService: Host not ready yet - this should not happen with parallel build!");
            throw new InvalidOperationException("DI Host not initialized. Ensure OnLaunched has completed.");
        }

        // An unregistered type yields null, and the type pattern rejects null, so that case lands
        // in the missing-service branch.
        if (app.Host.Services.GetService(typeof(T)) is not T service)
        {
            var serviceMissingMessage = $"{typeof(T)} needs to be registered in ServiceRegistration";
            LoggerManager.LogMessage($"GetService ServiceMissing: {serviceMissingMessage}");
            throw new ArgumentException(serviceMissingMessage);
        }

        return service;
    }

    /// <summary>
    /// async void, so the exception rethrown at the end is not returned to a caller and surfaces
    /// through the global handlers wired in the constructor.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        LoggerManager.LogMessage("⚡ OnLaunched START");
        base.OnLaunched(args);


        // Register for toast notifications
        try
        {
            // A registration failure is only logged, so toast support is optional for startup.
            Microsoft.Windows.AppNotifications.AppNotificationManager.Default.Register();
        }
        catch (Exception ex)
        {
            LoggerManager.LogMessage($"⚠️ AppNotificationManager.Register failed: {ex.Message}");
        }

        try
        {
            LoggerManager.LogMessage($"⚡ [T+{GlobalStartupStopwatch.ElapsedMilliseconds}ms] RebuildHostAsync START");
            await RebuildHostAsync();
            LoggerManager.LogMessage($"⚡ [T+{GlobalStartupStopwatch.ElapsedMilliseconds}ms] RebuildHostAsync END");

            // In setup mode manager initialisation is skipped, matching the setup-mode rule;
            // FinaliseSetup performs it later.
            if (!IsSetupMode)
            {
                var manager = GetService<LiveGalleryManager>();
                LoggerManager.LogMessage($"⚡ [T+{GlobalStartupStopwatch.ElapsedMilliseconds}ms] LiveGalleryManager.InitializeAsync START");
                await manager.InitializeAsync();
                LoggerManager.LogMessage($"⚡ [T+{GlobalStartupStopwatch.ElapsedMilliseconds}ms] LiveGalleryManager.InitializeAsync END");
            }


            if (MainWindow == null)
            {
                MainWindow = new MainWindow();
            }

            // ALSO pre-create the shell page to ensure it's ready
            LoggerManager.LogMessage($"⚡ [T+{GlobalStartupStopwatch.ElapsedMilliseconds}ms] ShellPage creation START");
            try
            {
                // The shell is resolved from DI; if that fails the launch continues and activation
                // or the fallback below supplies content.
                var preCreatedShell = GetService<ShellPage>();
                if (preCreatedShell != null)
                {
                    MainWindow.Content = preCreatedShell;
                }
            }
            catch (Exception ex)
            {
                LoggerManager.LogMessage($"⚠️ OnLaunched: Pre-creating ShellPage failed: {ex.Message}");
            }
            LoggerManager.LogMessage($"⚡ [T+{GlobalStartupStopwatch.ElapsedMilliseconds}ms] ShellPage creation END");

            LoggerManager.LogMessage($"⚡ [T+{GlobalStartupStopwatch.ElapsedMilliseconds}ms] ActivateAsync START");
            // Activation may replace or clear the window content, which is why the null check
            // follows it.
            await GetService<IActivationService>().ActivateAsync(args);
            LoggerManager.LogMessage($"⚡ [T+{GlobalStartupStopwatch.ElapsedMilliseconds}ms] ActivateAsync END");

            // Ensure MainWindow content isn't left null after activation (can otherwise throw later)
            if (MainWindow.Content == null)
            {
                // Fallback is an empty Grid painted with the theme page background when that
                // resource exists and is a Brush.
                try
                {
                    var brush = Application.Current.Resources.TryGetValue("ApplicationPageBackgroundThemeBrush", out var res) ? res as Microsoft.UI.Xaml.Media.Brush : null;
                    var fallback = new Microsoft.UI.Xaml.Controls.Grid();
                    if (brush is not null)
                    {
                        fallback.Background = brush;
                    }

                    MainWindow.Content = fallback;
                    LoggerManager.LogMessage("⚠️ OnLaunched: MainWindow.Content was null after activation - assigned fallback content.");
                }
                catch (Exception ex)
                {
                    LoggerManager.LogMessage($"⚠️ OnLaunched: Failed to assign fallback content: {ex.Message}");
                    // Last resort is a plain Grid; any error here is swallowed so launch can still
                    // reach Activate.
                    try
                    {
                        MainWindow.Content = new Microsoft.UI.Xaml.Controls.Grid();
                    }
                    catch { }
                }
            }

            // Called in both normal and setup mode, after activation and before the window is
            // shown.
            ConnectIpcClient();

            // Ensure the window is shown.
            LoggerManager.LogMessage($"⚡ [T+{GlobalStartupStopwatch.ElapsedMilliseconds}ms] MainWindow.Activate() — window visible from here");
            // The window becomes visible only after host build, manager initialisation and
            // activation have finished.
            MainWindow.Activate();
            LoggerManager.LogMessage($"⚡ [T+{GlobalStartupStopwatch.ElapsedMilliseconds}ms] OnLaunched END");
        }
        catch (Exception ex)
        {
            LoggerManager.LogMessage($"❌ OnLaunched exception: {ex}");
            throw;
        }
    }

    /// <summary>
    /// Each call resolves the manager and IPC client, subscribes a progress handler that merges
    /// worker snapshots into telemetry, starts the client and bridges thumbnail batches; each call
    /// adds another set of handlers to the client it resolves.
    /// </summary>
    private static void ConnectIpcClient()
    {
            // Initialize IPC Client to connect to the existing Worker
            try
            {
                // Captured by the handler below, so updates go to this manager's TelemetryService.
                var manager = GetService<LiveGalleryManager>();

                var ipcClient = GetService<IpcClient>();
                ipcClient.ProgressUpdateReceived += (s, snapshot) =>
                {
                    // Effective state: a non-Stopped ProcessingState passes through; Stopped
                    // becomes Running when IsRunning is true. E.g. Stopped with IsRunning true
                    // gives Running, Stopped with IsRunning false stays Stopped.
                    try
                    {
                        // Update the TelemetryService models with the incoming IPC snapshot
                        // so the GlobalFirstRunWizard sees real Worker progress (not stale local DB counts).
                        var effectiveState = snapshot.ProcessingState != SyreTo.Core.Services.Ingestion.ServiceOrchestrator.ProcessingState.Stopped
                                              ? snapshot.ProcessingState
                                              : (snapshot.IsRunning
                                                  ? SyreTo.Core.Services.Ingestion.ServiceOrchestrator.ProcessingState.Running
                                                  : SyreTo.Core.Services.Ingestion.ServiceOrchestrator.ProcessingState.Stopped);

                        // Totals only grow: local 800 with snapshot 500 keeps 800, snapshot 900
                        // raises it to 900.
                        if (snapshot.TotalItems > manager.TelemetryService.DatabaseStats.TotalMediaItems)
                        {
                            manager.TelemetryService.DatabaseStats.TotalMediaItems = snapshot.TotalItems;
                        }

                        // Zero is ignored so an empty snapshot field cannot wipe a known directory
                        // count.
                        if (snapshot.TotalMediaSourceDirectoriesCount > 0)
                        {
                            manager.TelemetryService.DatabaseStats.MediaSourceDirectories = snapshot.TotalMediaSourceDirectoriesCount;
                        }

                        var processingStats = manager.TelemetryService.ProcessingStats;
                        processingStats.ProcessingState = effectiveState;
                        // Images-on-disk only grows too, and discovered is kept equal to it
                        // whenever it is raised.
                        if (snapshot.TotalImagesOnDisk > processingStats.TotalImagesOnDisk)
                        {
                            processingStats.TotalImagesOnDisk = snapshot.TotalImagesOnDisk;
                            processingStats.TotalImagesDiscovered = snapshot.TotalImagesOnDisk;
                        }
                        // Overwritten unconditionally, so a new worker session can reset this
                        // count downward.
                        processingStats.TotalImagesProcessedThisSession = snapshot.TotalImagesProcessedThisSession;
                        // A zero or negative throughput keeps the last positive value.
                        if (snapshot.OverallThroughputImagesPerSecond > 0) processingStats.OverallThroughputImagesPerSecond = snapshot.OverallThroughputImagesPerSecond;

                        // A null dictionary becomes an empty case-insensitive one, so the replace
                        // call always gets an instance and clears previous counts.
                        manager.TelemetryService.ReplaceServiceProcessedCounts(snapshot.ServiceProcessedCounts ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase));
                        if (snapshot.StartTime.HasValue)
                        {
                            // Start time is taken from the first snapshot that carries one and
                            // never overwritten.
                            if (!processingStats.ProcessingStartTime.HasValue) processingStats.ProcessingStartTime = snapshot.StartTime;
                        }

                        // On Stopped, the end time is stamped with the current UTC time once, and
                        // only if a start time exists.
                        if (effectiveState == SyreTo.Core.Services.Ingestion.ServiceOrchestrator.ProcessingState.Stopped)
                        {
                            if (processingStats.ProcessingStartTime.HasValue)
                            {
                                if (!processingStats.ProcessingEndTime.HasValue) processingStats.ProcessingEndTime = DateTime.UtcNow;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are logged here so a bad snapshot does not propagate into the
                        // IPC client's event raising.
                        LoggerManager.LogMessage($"Error updating TelemetryService from IPC snapshot: {ex}");
                    }
                };
                // An InvalidOperationException here means the client is already running
                try { ipcClient.Start(); LoggerManager.LogMessage("IPC Client started."); } catch (InvalidOperationException) { }

                // Forward incremental thumbnail readiness from the worker into the gallery domain state.
                try
                {
                    // If this context cannot be resolved, only the thumbnail bridge is skipped;
                    // the progress handler and started client remain.
                    var navContext = GetService<SyreTo.Winui3.Services.GalleryNavigationContext>();
                    ipcClient.ThumbnailBatchReadyReceived += (s, batch) =>
                    {
                        // Empty batches are dropped before reaching the gallery context.
                        if (batch.ImageIds.Count > 0)
                            navContext.NotifyThumbnailBatchReady(batch.ImageIds);
                    };
                }
                catch (Exception ex)
                {
                    LoggerManager.LogMessage($"GalleryNavigationContext IPC bridge failed: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                // Reached when the manager or client cannot be resolved; the app keeps running
                // without IPC updates.
                LoggerManager.LogMessage($"Failed to initialize IPC connection: {ex}");
            }
    }



    /// <summary>
    /// Returns immediately; the worker launch and the Start command run in the background and their
    /// outcomes are only logged.
    /// </summary>
    public static void StartProcessing()
    {
        LoggerManager.LogMessage("StartProcessing: Transitioning to Worker Process...");

        try
        {
            // Launch the Worker EXE if it isn't already running.
            var workerController = GetService<Contracts.Services.IWorkerControllerService>();
            // Not awaited, so a failure here surfaces through
            // TaskScheduler_UnobservedTaskException rather than the catch below.
            _ = workerController.StartWorkerAsync(); // Fire-and-forget

            // Ensure the IPC client is connected (or will connect once the worker starts).
            var ipcClient = GetService<Core.Ipc.IpcClient>();
            try { ipcClient.Start(); } catch (InvalidOperationException) { /* already running */ }

            // Send the Start command via IPC once connected. Use a generous timeout
            // since the worker process needs time to launch before its pipe is available.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Checks before each delay: already connected means no wait; connecting at
                    // 3.2s exits after 7 delays, about 3.5s; never connecting ends after 20
                    // delays, 10s.
                    for (int retries = 0; !ipcClient.IsConnected && retries < 20; retries++)
                    {
                        await Task.Delay(500); // Up to ~10s total wait
                    }

                    // On timeout the Start command is not sent and nothing retries it.
                    if (!ipcClient.IsConnected)
                    {
                        LoggerManager.LogMessage("❌ Timed out waiting for worker IPC connection.");
                        return;
                    }

                    var cmd = new CommandDto { Type = CommandType.Start };
                    await ipcClient.SendCommandAsync(cmd);
                    LoggerManager.LogMessage("Sent Start command to worker.");
                }
                catch (Exception ex)
                {
                    LoggerManager.LogMessage($"Failed to send Start command: {ex.Message}");
                }
            });
        }
        catch (Exception ex)
        {
            LoggerManager.LogMessage($"StartProcessing failed: {ex}");
        }
    }

    // Backwards-compatible wrapper
    public static void LogMessage(string message,
    [System.Runtime.CompilerServices.CallerMemberName] string memberName = null,
    [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = null)
    {
        // The caller-info attributes on this wrapper capture its own caller, so the original
        // member name and file path reach LoggerManager rather than this method's.
        LoggerManager.LogMessage(message, memberName, sourceFilePath);
    }
}
