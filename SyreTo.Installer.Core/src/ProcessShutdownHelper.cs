using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

namespace SyreTo.Installer.Core;

/// <summary>
/// Shuts down the main app, background worker, and tray host before an
/// install / update / uninstall operation.
/// </summary>
/// <remarks>
/// Shutdown order:
/// <list type="number">
///   <item>Send IPC shutdown command to the worker (<c>SyreTo.Worker</c> pipe).</item>
///   <item>Wait for the worker process to exit, with a graceful timeout.</item>
///   <item>Wait for the tray host process to exit, with the same timeout.</item>
///   <item>Force-kill any stragglers that did not exit gracefully.</item>
///   <item>Kill the main app as a last resort.</item>
/// </list>
/// </remarks>
internal static class ProcessShutdownHelper
{
    private const string MainAppProcessName = "SyreTo";
    private const string WorkerProcessName = "SyreTo.Worker";
    private const string TrayHostProcessName = "SyreTo.TrayHost";
    private const string WorkerPipeName = "SyreTo.Worker";
    private const int GracefulTimeoutSeconds = 10;

    /// <summary>
    /// Gracefully and forcefully stops worker, tray host, and main app processes.
    /// Logs progress via the supplied <paramref name="log"/> delegate.
    /// If <paramref name="promptCloseApp"/> is supplied and all programmatic kills
    /// fail, the method invokes the callback and retries up to 5 times (returning
    /// false from the callback cancels the retry loop).
    /// </summary>
    public static async Task StopAppProcessesAsync(
        Action<string>? log = null,
        Func<bool>? promptCloseApp = null)
    {
        void Log(string msg) =>
            log?.Invoke($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t[ProcessShutdown] {msg}");

        // Each snapshot is taken once; processes started later are not waited on or killed.
        var mainProcs = Process.GetProcessesByName(MainAppProcessName);
        var workerProcs = Process.GetProcessesByName(WorkerProcessName);
        var trayHostProcs = Process.GetProcessesByName(TrayHostProcessName);

        bool mainRunning = mainProcs.Length > 0;
        bool workerRunning = workerProcs.Length > 0;
        bool trayHostRunning = trayHostProcs.Length > 0;

        if (!mainRunning && !workerRunning && !trayHostRunning)
        {
            Log("Worker and tray host are not running — nothing to stop.");
            DisposeProcessArrays(mainProcs, workerProcs, trayHostProcs);
            return;
        }

        if (mainRunning)
            Log($"Found {mainProcs.Length} main app process(es).");

        Log($"Found {workerProcs.Length} worker process(es) and {trayHostProcs.Length} tray-host process(es).");

        // Step 1: Ask the worker to shut down gracefully via IPC.
        if (workerRunning)
        {
            // IPC is attempted only when a worker process was found.
            bool sent = await TrySendShutdownViaIpcAsync(log).ConfigureAwait(false);
            if (sent)
                Log($"Graceful shutdown command sent — waiting up to {GracefulTimeoutSeconds}s for worker to exit.");
            else
                Log("IPC shutdown command could not be delivered — will fall back to force-kill.");
        }

        // Step 2: Wait for worker and tray host to exit (up to the timeout).
        var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(GracefulTimeoutSeconds));
        try
        {
            // Both waits share one token, so the 10-second budget covers the worker and tray host
            // together; a slow worker leaves less time for the tray host.
            await WaitForProcessesAsync(workerProcs, "Worker", timeoutCts.Token, log).ConfigureAwait(false);
            await WaitForProcessesAsync(trayHostProcs, "TrayHost", timeoutCts.Token, log).ConfigureAwait(false);

            // Step 3: Force-kill any worker or tray-host process that ignored the signal.
            ForceKillStragglers(workerProcs, "Worker", log);
            ForceKillStragglers(trayHostProcs, "TrayHost", log);

            // Step 4: Last resort — force-kill the main app if still running.
            if (mainRunning)
            {
                // The main app is killed only after the worker and tray host have had their
                // graceful window and been force-killed.
                ForceKillStragglers(mainProcs, "MainApp", log);

                bool mainStillAlive = mainProcs.Any(p =>
                {
                    // HasExited can throw, for example when the process cannot be queried; such a
                    // process is treated as gone, not as still alive.
                    try { return !p.HasExited; }
                    catch { return false; }
                });

                if (mainStillAlive && promptCloseApp != null)
                {
                    Log("Main app process could not be stopped automatically — prompting user to close it.");

                    const int MaxRetries = 5;
                    // The user is asked at most five times. After that, or on cancel, the method
                    // continues even if the main app is still running.
                    for (int attempt = 1; attempt <= MaxRetries; attempt++)
                    {
                        // Ask the user to close the app and wait for them to act.
                        bool userRespondedYes = promptCloseApp();
                        if (!userRespondedYes)
                        {
                            Log("User cancelled the close-app prompt.");
                            break;
                        }

                        // Check whether the user actually closed it.
                        var mainRetry = Process.GetProcessesByName(MainAppProcessName);
                        // A fresh snapshot is taken, so a main app started again after the first
                        // lookup also counts as still running.
                        if (mainRetry.Length == 0)
                        {
                            Log("Main app process has exited after user closed it.");
                            DisposeProcessArrays(mainRetry);
                            break;
                        }

                        Log($"Main app still running after user confirmation (attempt {attempt}/{MaxRetries}) — retrying.");
                        DisposeProcessArrays(mainRetry);
                    }
                }
                else if (mainStillAlive)
                {
                    Log("Main app process could not be stopped — no prompt callback provided. Proceeding anyway.");
                }
            }

            // Dispose original snapshots now that timeout protection is complete.
            DisposeProcessArrays(mainProcs, workerProcs, trayHostProcs);

            // Brief settle before proceeding.
            await Task.Delay(500).ConfigureAwait(false);

            Log("App processes have been stopped.");
        }
        finally
        {
            timeoutCts.Dispose();
        }
    }

    // ── IPC ───────────────────────────────────────────────────────────────────

    private static async Task<bool> TrySendShutdownViaIpcAsync(Action<string>? log)
    {
        void Log(string msg) =>
            log?.Invoke($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t[ProcessShutdown] {msg}");

        try
        {
            using var pipe = new NamedPipeClientStream(
                ".",
                WorkerPipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);

            using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // Connecting gives up after 3 seconds; the resulting cancellation is caught below and
            // reported as false, so the caller falls back to force-kill.
            await pipe.ConnectAsync(connectCts.Token).ConfigureAwait(false);

            var payload = new ShutdownCommandPayload { Type = CommandTypeShutdown };
            // Null options give default serialization, so the property keeps the name "Type" and
            // the value is written as a JSON number.
            byte[] payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, (JsonSerializerOptions?)null);

            // Packet: [Version 1 byte][PacketType 1 byte][Length 4 bytes (LE)][payload]
            byte[] packet = new byte[6];
            packet[0] = PacketVersion;
            packet[1] = PacketTypeCommand;
            // The length is a 4-byte int at offsets 2 to 5. For example, the payload {"Type":9} is
            // 10 bytes, giving length bytes 0A 00 00 00.
            BitConverter.GetBytes(payloadBytes.Length).CopyTo(packet, 2);
            await pipe.WriteAsync(packet).ConfigureAwait(false);
            await pipe.WriteAsync(payloadBytes).ConfigureAwait(false);
            // The header and payload go out as two writes; flushing pushes both onto the pipe
            // before it is disposed.
            await pipe.FlushAsync().ConfigureAwait(false);

            Log("IPC shutdown packet written to worker pipe.");
            return true;
        }
        catch (OperationCanceledException)
        {
            Log("IPC connect timed out — worker pipe not available.");
            return false;
        }
        catch (Exception ex)
        {
            Log($"IPC shutdown failed: {ex.Message}");
            return false;
        }
    }

    // ── Wait helpers ──────────────────────────────────────────────────────────

    private static async Task WaitForProcessesAsync(
        Process[] procs, string label, CancellationToken ct,
        Action<string>? log)
    {
        void Log(string msg) =>
            log?.Invoke($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t[ProcessShutdown] {msg}");

        foreach (var proc in procs)
        {
            try
            {
                if (proc.HasExited) continue;
                // Once the shared token has fired, this throws at once for every remaining
                // process, so each one is logged as not exiting and left for the force-kill step.
                await proc.WaitForExitAsync(ct).ConfigureAwait(false);
                Log($"{label} process (PID {proc.Id}) exited gracefully.");
            }
            catch (OperationCanceledException)
            {
                Log($"{label} process (PID {proc.Id}) did not exit within the graceful window.");
            }
            catch (Exception ex)
            {
                Log($"Error waiting for {label} process: {ex.Message}");
            }
        }
    }

    private static void ForceKillStragglers(Process[] procs, string label, Action<string>? log)
    {
        void Log(string msg) =>
            log?.Invoke($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t[ProcessShutdown] {msg}");

        foreach (var proc in procs)
        {
            try
            {
                // A process can exit between this check and Kill; the resulting exception is
                // caught and logged, not rethrown.
                if (proc.HasExited) continue;
                Log($"Force-killing {label} process (PID {proc.Id}).");
                // The whole process tree is killed, so children started by the process also end.
                proc.Kill(entireProcessTree: true);
            }
            catch (Exception ex)
            {
                Log($"Could not force-kill {label} process (PID {proc.Id}): {ex.Message}");
            }
        }
    }

    private static void DisposeProcessArrays(params Process[][] arrays)
    {
        foreach (var arr in arrays)
            foreach (var p in arr)
            {
                // Dispose errors are ignored so one failure does not stop the rest being released.
                try { p.Dispose(); } catch { }
            }
    }

    // ── IPC packet model ──────────────────────────────────────────────────────

    private const byte PacketVersion = 1;
    private const byte PacketTypeCommand = 0x02;
    private const byte CommandTypeShutdown = 0x09;

    private sealed class ShutdownCommandPayload
    {
        public byte Type { get; set; }
    }
}
