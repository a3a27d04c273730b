using SyreTo.Core;
using SyreTo.Core.Configuration;
using SyreTo.Core.DataBase;
using SyreTo.Core.Ipc;
using SyreTo.Core.Logging;
using SyreTo.Core.Services;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator;
using SyreTo.Core.Services.Telemetry;

namespace SyreTo.Worker;

class Program
{
    private static IpcServer? ipcServer;
    private static IServiceOrchestrator? orchestrator;
    private static CancellationTokenSource? shutdownCts;
    private static LiveGalleryManager? liveGalleryManager;

    static async Task<int> Main(string[] args)
    {
        shutdownCts = new CancellationTokenSource();

        int exitCode = 0;

        try
        {
            // Load settings from disk (the authoritative source) rather than relying solely
            // on the singleton's current cached state.
            string settingsFilePath = LiveGallerySettingsService.GetSettingsFilePath();
            var settings = await LiveGallerySettingsService.LoadSettingsFromDiskAsync(settingsFilePath);
            if (settings == null)
            {
                // Fall back to default settings if disk load fails (e.g. file not yet written)
                settings = new LiveGallerySettings();
                // The folder is filled in only when the defaults leave it empty. It then points at
                // the app's folder under LocalApplicationData.
                if (string.IsNullOrEmpty(settings.Directory_LiveGalleryRoot))
                {
                    var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    settings.Directory_LiveGalleryRoot = Path.Combine(localAppData, "SyreTo");
                }
            }

            // Initialize the logger BEFORE any log is emitted.
            LiveGalleryLogger.Initialize(LoggerAndSettingsFactory.Get_LiveGalleryLoggerConfiguration(settings));

            LiveGalleryLogger.Instance?.LogInformation("SyreTo.Worker starting...");
            LiveGalleryLogger.Instance?.LogInformation($"Settings loaded from: {settingsFilePath}");

            // Initialize Database / Telemetry (Shared Logic)
            // LiveGalleryManager handles others, but Telemetry is external dependency we need to create
            var dbService = new DatabaseService(new SyreTo_DbContextFactory(settings), settings, LiveGalleryLogger.Instance);

            var telemetry = new TelemetryService(dbService, LiveGalleryLogger.Instance);
            // CancellationToken.None is passed here, so a shutdown that comes during this step
            // does not cut telemetry setup short.
            await telemetry.InitializeAsync(CancellationToken.None);

            // Initialize Orchestrator via Manager
            liveGalleryManager = new LiveGalleryManager(
                settings: settings,
                telemetry: telemetry,
                logger: LiveGalleryLogger.Instance
            );

            // This sets ServiceOrchestrator, which the lines below use.
            await liveGalleryManager.InitializeAsync(shutdownCts.Token).ConfigureAwait(false);
            orchestrator = liveGalleryManager.ServiceOrchestrator;

            // Pre-populate InitialServiceCounts BEFORE the IPC server starts accepting client
            // connections, so the first client request receives proper numerators and denominators.
            try
            {
                // A failure here is logged and start-up goes on. The IPC server still starts, just
                // without pre-filled counts.
                await orchestrator.InitializeStatisticsAsync(shutdownCts.Token).ConfigureAwait(false);
                LiveGalleryLogger.Instance?.LogInformation("Worker: InitialServiceCounts pre-populated from DB.");
            }
            catch (Exception initEx)
            {
                // Only the exception message is logged, not the stack trace.
                LiveGalleryLogger.Instance?.LogWarning($"Worker: Pre-population of InitialServiceCounts failed (non-critical): {initEx.Message}");
            }

            ipcServer = new IpcServer("SyreTo.Worker", orchestrator, logger: LiveGalleryLogger.Instance);
            ipcServer.ShutdownRequested += (s, e) =>
            {
                // Only honour the inactivity shutdown when the orchestrator is neither
                // active nor starting; otherwise the worker keeps processing.
                if (orchestrator?.ProcessingState == ProcessingState.Active ||
                    orchestrator?.ProcessingState == ProcessingState.Starting)
                {
                    // Processing keeps going while the orchestrator is Active or Starting, so an
                    // idle timeout in those states only logs and returns. Without this check the
                    // worker could be cancelled mid-run.
                    LiveGalleryLogger.Instance?.LogWarning(
                        $"[IpcServer] Inactivity timeout fired while orchestrator is {orchestrator.ProcessingState}. Shutdown suppressed.");
                    return;
                }
                LiveGalleryLogger.Instance?.LogInformation("Shutdown triggered by inactivity timeout");
                shutdownCts.Cancel();
            };
            ipcServer.ForceShutdownRequested += (s, e) =>
            {
                LiveGalleryLogger.Instance?.LogInformation("[IpcServer] Force shutdown requested by client — cancelling worker.");
                shutdownCts.Cancel();
            };

            // When processing completes (Active → Idle) after client terminate, stop Processing pipeline.
            // Worker process stays alive (controlled entirely by the inactivity timer).
            orchestrator.AllWorkCompleted += (s, e) =>
            {
                LiveGalleryLogger.Instance?.LogInformation("[Worker] AllWorkCompleted — stopping processing pipeline (worker process stays alive).");
                // Run on another task so the raising thread is not held while the pipeline stops.
                // The returned task is discarded, so any failure has to be caught and logged
                // inside.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // This stops only the pipeline. shutdownCts is left alone, so the process
                        // keeps running until a timeout or a forced shutdown.
                        await orchestrator.StopAllAsync().ConfigureAwait(false);
                        LiveGalleryLogger.Instance?.LogInformation("[Worker] Processing pipeline stopped after AllWorkCompleted.");
                    }
                    catch (Exception ex)
                    {
                        LiveGalleryLogger.Instance?.LogError(ex, "[Worker] Error stopping pipeline after AllWorkCompleted.");
                    }
                });
            };

            // Log a clear warning when a client disconnects while processing is active or starting,
            // and broadcast it so the UI can show a user-visible notice.
            ipcServer.ClientDisconnected += (s, e) =>
            {
                if (orchestrator?.ProcessingState == ProcessingState.Active ||
                    orchestrator?.ProcessingState == ProcessingState.Starting)
                {
                    LiveGalleryLogger.Instance?.LogWarning(
                        $"[IpcServer] A client disconnected while orchestrator is {orchestrator.ProcessingState}. Remaining IPC clients: {ipcServer.ConnectedClientCount}");

                    // Warn the IPC clients that are still connected.
                    if (ipcServer.ConnectedClientCount > 0)
                    {
                        // Only Starting and Active get this far, so every other state is reported
                        // as "running".
                        var stateLabel = orchestrator.ProcessingState == ProcessingState.Starting ? "starting" : "running";
                        // The text is "ORPHAN_WARNING|" followed by the state label, e.g.
                        // "ORPHAN_WARNING|starting". Clients that read this message depend on that
                        // shape.
                        string warning = $"ORPHAN_WARNING|{stateLabel}";
                        // Fire-and-forget, so this handler does not wait on the broadcast.
                        _ = ipcServer.BroadcastErrorAsync(warning);
                    }
                }
            };

            await ipcServer.StartAsync(shutdownCts.Token);

            LiveGalleryLogger.Instance?.LogInformation("Worker initialized and listening for IPC connections.");
            // The WORKER_READY line is written only after the server has started. The flush sends
            // it at once, not when the buffer next fills.
            Console.WriteLine("WORKER_READY");
            Console.Out.Flush();

            // Block until explicitly cancelled
            await Task.Delay(-1, shutdownCts.Token);
            exitCode = 0;
        }
        catch (OperationCanceledException)
        {
            LiveGalleryLogger.Instance?.LogInformation("Worker shutdown requested.");
            exitCode = 0;
        }
        catch (Exception ex)
        {
            // using Console.WriteLine if logging fails or is not init
            if (LiveGalleryLogger.IsInitialised) LiveGalleryLogger.Instance?.LogCritical(ex, "Worker fatal error");
            else Console.WriteLine($"Worker fatal error (Logger not init): {ex}");
            exitCode = 1;
        }
        finally
        {
            // This runs on every exit path. Fields that were never set stay null and are skipped.
            await CleanupAsync();
        }

        return exitCode;
    }

    private static async Task CleanupAsync()
    {
        if (LiveGalleryLogger.IsInitialised)
            LiveGalleryLogger.Instance?.LogInformation("Worker cleaning up...");

        if (ipcServer != null)
        {
            // The server stops before the orchestrator is disposed, so no client request can reach
            // an orchestrator that is being disposed.
            await ipcServer.StopAsync();
        }

        if (orchestrator != null)
        {
            await orchestrator.DisposeAsync();
        }

        if (LiveGalleryLogger.IsInitialised)
        {
            LiveGalleryLogger.Instance?.LogInformation("Worker stopped.");
            // The logger is disposed last, so the cleanup steps above can still log.
            LiveGalleryLogger.Instance?.Dispose();
        }
    }
}
