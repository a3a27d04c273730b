/*
 * Keeps a notification-area icon whose menu and tooltip mirror the progress snapshots, connection
 * changes and errors that an IpcClient reports from the worker, and sends pause, resume, priority,
 * stop and shutdown commands back through the same client. Every handler that touches menu items
 * or the icon first posts the work through RunOnUiThread, so the handlers do not depend on which
 * thread raises the IpcClient events. The fields processingState, isPaused,
 * hasObservedActiveProcessing and isShuttingDown are shared between handlers and decide when the
 * tray closes itself. Once processing has been seen, either an Idle snapshot or a disconnect
 * starts a 5-second exit countdown, and a reconnect or a busy snapshot cancels it. After "Stop
 * Processing & Exit", the tray exits as soon as the worker disconnects, or after 60 seconds
 * otherwise. ExitThreadCore unhooks every subscription and disposes the icon and timer before the
 * message loop ends.
 */
using System;
using System.Drawing;
using SyreTo.Core.Ipc;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.Ingestion;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyreTo.TrayHost
{
    /// <summary>
    /// Application context with no main form, so the message loop lives as long as this object and
    /// ends only when ExitThread is called from the disconnect or auto-exit paths.
    /// </summary>
    internal sealed class TrayHostApplicationContext : ApplicationContext
    {
        private readonly IpcClient ipcClient;
        private readonly NotifyIcon notifyIcon;
        private readonly ToolStripMenuItem stateMenuItem;
        private readonly ToolStripMenuItem connectionMenuItem;
        private readonly ToolStripMenuItem totalsMenuItem;
        private readonly ToolStripMenuItem throughputMenuItem;
        private readonly ToolStripMenuItem pauseResumeMenuItem;
        private readonly ToolStripMenuItem lowPriorityMenuItem;
        private readonly ToolStripMenuItem mediumPriorityMenuItem;
        private readonly ToolStripMenuItem highPriorityMenuItem;
        private readonly ToolStripMenuItem shutdownStatusMenuItem;
        /// <summary>
        /// Every RunOnUiThread call posts through this context, which is captured in the
        /// constructor, so posted work runs on the thread that built the tray.
        /// </summary>
        private readonly SynchronizationContext uiSynchronizationContext;
        /// <summary>
        /// Null while no auto-exit is pending. ScheduleAutoExit replaces it and
        /// CancelPendingAutoExit cancels, disposes and clears it, so at most one countdown exists
        /// at a time.
        /// </summary>
        private CancellationTokenSource? pendingAutoExitCancellationTokenSource;
        private readonly System.Windows.Forms.Timer iconRegistrationRetryTimer;
        /// <summary>
        /// Counts the visibility refresh ticks, and the timer stops itself when this reaches 3.
        /// </summary>
        private int iconRegistrationRetryCount;

        private ServiceOrchestrator.ProcessingState processingState;
        private bool isPaused;
        /// <summary>
        /// Latched to true by the first snapshot in Running, Paused or Stopping, and never reset
        /// here. Until then, an Idle snapshot or a disconnect does not schedule auto-exit, so a
        /// tray started before any work begins stays open.
        /// </summary>
        private bool hasObservedActiveProcessing;
        /// <summary>
        /// Set only by StopProcessingAndExitAsync on the UI thread. When true, a disconnect exits
        /// at once, and the snapshot handler stops scheduling or cancelling exits.
        /// </summary>
        private bool isShuttingDown;
        /// <summary>
        /// MinValue makes the first orphan warning older than any two-minute window, so it is
        /// always shown.
        /// </summary>
        private DateTime lastOrphanBalloonUtc = DateTime.MinValue;

        internal TrayHostApplicationContext(IpcClient ipcClient)
        {
            ArgumentNullException.ThrowIfNull(ipcClient);

            this.ipcClient = ipcClient;
            processingState = ServiceOrchestrator.ProcessingState.Idle;
            isPaused = false;
            hasObservedActiveProcessing = false;
            // With no current context, a WindowsFormsSynchronizationContext is created on this
            // thread, so posts still come back here.
            uiSynchronizationContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

            // ── Menu items ───────────────────────────────────────────
            stateMenuItem = new ToolStripMenuItem("Processing: Waiting for worker") { Enabled = false };
            connectionMenuItem = new ToolStripMenuItem("Worker: disconnected") { Enabled = false };
            totalsMenuItem = new ToolStripMenuItem("Images: 0 / 0 (0.0%)") { Enabled = false };
            throughputMenuItem = new ToolStripMenuItem("Throughput: 0.0 img/s · Queued: 0") { Enabled = false };

            // The async lambdas have nothing after the await, so ConfigureAwait(false) changes
            // nothing here. Failures are logged inside SendCommandAsync and never reach the menu's
            // event handler.
            pauseResumeMenuItem = new ToolStripMenuItem("Pause", image: null, new EventHandler(async (_, _) => await TogglePauseResumeAsync().ConfigureAwait(false)));

            lowPriorityMenuItem = new ToolStripMenuItem("Low", image: null, new EventHandler(async (_, _) => await SetPriorityAsync(ProcessingPriority.Low).ConfigureAwait(false)));
            mediumPriorityMenuItem = new ToolStripMenuItem("Medium", image: null, new EventHandler(async (_, _) => await SetPriorityAsync(ProcessingPriority.Medium).ConfigureAwait(false)));
            highPriorityMenuItem = new ToolStripMenuItem("High", image: null, new EventHandler(async (_, _) => await SetPriorityAsync(ProcessingPriority.High).ConfigureAwait(false)));

            var priorityMenuItem = new ToolStripMenuItem("Priority");
            priorityMenuItem.DropDownItems.Add(lowPriorityMenuItem);
            priorityMenuItem.DropDownItems.Add(mediumPriorityMenuItem);
            priorityMenuItem.DropDownItems.Add(highPriorityMenuItem);

            var showMainWindowItem = new ToolStripMenuItem("Show Main Window", image: null, new EventHandler((_, _) => ShowMainWindow()));
            var stopProcessingItem = new ToolStripMenuItem("Stop Processing", image: null, new EventHandler(async (_, _) => await StopProcessingAsync().ConfigureAwait(false)));
            var stopAndExitItem = new ToolStripMenuItem("Stop Processing && Exit", image: null, new EventHandler(async (_, _) => await StopProcessingAndExitAsync().ConfigureAwait(false)));
            // Hidden until a shutdown is requested, and then it stays visible until the tray
            // exits.
            shutdownStatusMenuItem = new ToolStripMenuItem("Shutting down — waiting for worker to finish…") { Enabled = false, Visible = false };

            // ── Context menu ─────────────────────────────────────────
            var contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add(connectionMenuItem);
            contextMenu.Items.Add(stateMenuItem);
            contextMenu.Items.Add(totalsMenuItem);
            contextMenu.Items.Add(throughputMenuItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(pauseResumeMenuItem);
            contextMenu.Items.Add(priorityMenuItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(showMainWindowItem);
            contextMenu.Items.Add(stopProcessingItem);
            contextMenu.Items.Add(stopAndExitItem);
            contextMenu.Items.Add(shutdownStatusMenuItem);

            // ── Icon ─────────────────────────────────────────────────
            Icon trayIcon = LoadIcon(out var iconPathUsed, out var usedFallbackIcon);

            // ── NotifyIcon ───────────────────────────────────────────
            notifyIcon = new NotifyIcon
            {
                Text = "Live Gallery background processing",
                ContextMenuStrip = contextMenu,
                Icon = trayIcon,
                Visible = false
            };
            // Shown only after Icon, Text and the menu are all assigned.
            notifyIcon.Visible = true;
            // Goes through SetNotifyIconText so the tooltip gets the same trimming and
            // 63-character cap as later updates.
            SetNotifyIconText("Live Gallery tray ready");

            LiveGalleryLogger.Instance?.LogInformation(
                $"TrayHost NotifyIcon initialized. Visible={notifyIcon.Visible}, FallbackIcon={usedFallbackIcon}, IconPath={iconPathUsed}");

            iconRegistrationRetryCount = 0;
            // The WinForms timer ticks on the UI thread. It re-registers the icon every 1.5 s,
            // three times, so the last refresh comes about 4.5 s after start.
            iconRegistrationRetryTimer = new System.Windows.Forms.Timer
            {
                Interval = 1500
            };
            iconRegistrationRetryTimer.Tick += OnIconRegistrationRetryTimerTick;
            iconRegistrationRetryTimer.Start();

            notifyIcon.MouseUp += OnNotifyIconMouseUp;

            // Subscribed last, after every menu item and the icon exist, so no handler can see an
            // unassigned field.
            ipcClient.Connected += OnConnected;
            ipcClient.Disconnected += OnDisconnected;
            ipcClient.ProgressUpdateReceived += OnProgressUpdateReceived;
            ipcClient.ErrorReceived += OnErrorReceived;

            LiveGalleryLogger.Instance?.LogInformation("TrayHost application context initialized.");
        }

        /// <summary>
        /// Looks for Assets/logo6.ico first beside the executable, then one folder up, and asks for
        /// its 16x16 image. If neither file exists, it falls back to the stock application icon and
        /// reports that through the out parameters for the log line.
        /// </summary>
        private static Icon LoadIcon(out string iconPathUsed, out bool usedFallbackIcon)
        {
            string localPath = Path.Combine(AppContext.BaseDirectory, "Assets", "logo6.ico");
            if (File.Exists(localPath))
            {
                iconPathUsed = localPath;
                usedFallbackIcon = false;
                return new Icon(localPath, new Size(16, 16));
            }

            string parentPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Assets", "logo6.ico"));
            if (File.Exists(parentPath))
            {
                iconPathUsed = parentPath;
                usedFallbackIcon = false;
                return new Icon(parentPath, new Size(16, 16));
            }

            LiveGalleryLogger.Instance?.LogWarning("TrayHost icon file was not found in local or parent Assets folder. Falling back to SystemIcons.Application.");
            iconPathUsed = "SystemIcons.Application";
            usedFallbackIcon = true;
            return SystemIcons.Application;
        }

        private void OnIconRegistrationRetryTimerTick(object? sender, EventArgs e)
        {
            iconRegistrationRetryCount++;
            // Hiding and then showing the icon removes it from the notification area and adds it
            // again.
            notifyIcon.Visible = false;
            notifyIcon.Visible = true;

            LiveGalleryLogger.Instance?.LogDebug($"TrayHost icon registration refresh attempt {iconRegistrationRetryCount}. Visible={notifyIcon.Visible}");

            if (iconRegistrationRetryCount >= 3)
            {
                iconRegistrationRetryTimer.Stop();
            }
        }

        private void OnConnected(object? sender, EventArgs e)
        {
            RunOnUiThread(() =>
            {
                SetConnectionIndicator(isConnected: true);
                SetStatusText("Processing: Connected", "Images: waiting for first snapshot", "Throughput: waiting");
                SetNotifyIconText("Live Gallery connected");
            });
            // Runs on the raising thread rather than in the posted lambda. A worker that
            // reconnects within the countdown keeps the tray alive.
            CancelPendingAutoExit();
            LiveGalleryLogger.Instance?.LogInformation("TrayHost connected to worker IPC pipe.");
        }

        private void OnDisconnected(object? sender, EventArgs e)
        {
            RunOnUiThread(() =>
            {
                SetConnectionIndicator(isConnected: false);

                // The last totals and throughput are kept, so after a disconnect the menu still
                // shows the final counts and only the state line changes.
                var currentTotals = totalsMenuItem.Text ?? "Images: waiting";
                var currentThroughput = throughputMenuItem.Text ?? "Throughput: waiting";
                SetStatusText("Processing: Worker disconnected", currentTotals, currentThroughput);

                // isShuttingDown is read when the posted lambda runs. Because the shutdown flag
                // was also set through a post, it is queued ahead of any disconnect that the
                // shutdown causes.
                if (isShuttingDown)
                {
                    // Shutdown command already sent; worker closing its write end of the pipe
                    // is expected. Exit immediately rather than showing a reconnect notice.
                    LiveGalleryLogger.Instance?.LogInformation("TrayHost worker disconnected after shutdown command — exiting tray.");
                    CancelPendingAutoExit();
                    ExitThread();
                    return;
                }

                SetNotifyIconText("Live Gallery disconnected");
            });

            // Existing path: worker disconnected after processing had been observed → clean exit.
            if (!isShuttingDown && hasObservedActiveProcessing)
            {
                // A 5-second countdown starts, and OnConnected cancels it if the worker comes back
                // first.
                ScheduleAutoExit();
            }

            LiveGalleryLogger.Instance?.LogWarning("TrayHost disconnected from worker IPC pipe.");
        }

        private void OnProgressUpdateReceived(object? sender, ProgressSnapshotDto? snapshot)
        {
            if (snapshot is null)
            {
                return;
            }

            // Kept for TogglePauseResumeAsync, which picks Pause or Resume from the last snapshot.
            processingState = snapshot.ProcessingState;
            isPaused = snapshot.IsPaused;

            if (snapshot.ProcessingState is ServiceOrchestrator.ProcessingState.Running
                or ServiceOrchestrator.ProcessingState.Paused
                or ServiceOrchestrator.ProcessingState.Stopping)
            {
                hasObservedActiveProcessing = true;
            }

            int totalImages = snapshot.TotalImagesOnDisk;
            int totalProcessed = snapshot.TotalImagesProcessedThisSession;
            // For example, 250 processed of 1,000 on disk gives 25.0. With 0 images on disk the
            // result is 0.0 rather than a division by zero.
            double percentage = totalImages > 0 ? (double)totalProcessed / totalImages * 100.0 : 0.0;

            // The strings are built before posting, so the UI lambda only assigns finished text.
            var stateText = $"Processing: {snapshot.ProcessingState}";
            var totalsText = $"Images: {totalProcessed:N0} / {totalImages:N0} ({percentage:F1}%)";
            var throughputText = $"Throughput: {snapshot.OverallThroughputImagesPerSecond:F1} img/s · Queued: {snapshot.QueuedItems:N0}";

            RunOnUiThread(() =>
            {
                SetStatusText(stateText, totalsText, throughputText);
                UpdatePauseResumeLabel(snapshot.ProcessingState, snapshot.IsPaused);
                UpdatePriorityChecks(snapshot.CurrentPriority);

                var tooltipText = BuildTooltipSummary(
                    snapshot.ProcessingState,
                    totalProcessed,
                    totalImages,
                    percentage,
                    snapshot.OverallThroughputImagesPerSecond,
                    snapshot.CurrentPriority);
                // Must follow SetStatusText, which resets the tooltip to a generic line; in the
                // other order the summary would be overwritten.
                SetNotifyIconText(tooltipText);
            });

            // Existing path: processing finished naturally while connected.
            if (!isShuttingDown && snapshot.ProcessingState == ServiceOrchestrator.ProcessingState.Idle && hasObservedActiveProcessing)
            {
                // Each Idle snapshot calls ScheduleAutoExit again, which cancels and restarts the
                // 5-second countdown. The exit therefore fires 5 s after the last Idle snapshot
                // seen.
                ScheduleAutoExit();
            }
            else if (!isShuttingDown)
            {
                // Any busy snapshot, or an Idle one before activity was observed, cancels a
                // pending countdown.
                CancelPendingAutoExit();
            }

            LiveGalleryLogger.Instance?.LogDebug($"TrayHost snapshot: State={snapshot.ProcessingState}, IsPaused={snapshot.IsPaused}, Processed={snapshot.TotalImagesProcessedThisSession}, Total={snapshot.TotalImagesOnDisk}");
        }

        private void OnErrorReceived(object? sender, string? error)
        {
            if (string.IsNullOrWhiteSpace(error))
            {
                return;
            }

            // Payload format: ORPHAN_WARNING|message
            if (error.StartsWith("ORPHAN_WARNING|", StringComparison.Ordinal))
            {
                // For "ORPHAN_WARNING|paused" the label is "paused", and any further '|' segments
                // are dropped. An empty segment after the prefix becomes "running" in
                // ShowOrphanBalloon.
                var parts = error.Split('|');
                var stateMessage = parts.Length > 1 ? parts[1] : "running";
                ShowOrphanBalloon(stateMessage);
            }

            // Runs for every non-blank error, orphan warning or not, and replaces only the
            // throughput line while keeping the current state and totals.
            RunOnUiThread(() =>
            {
                var stateText = stateMenuItem.Text ?? "Processing: error";
                var totalsText = totalsMenuItem.Text ?? "Images: waiting";
                SetStatusText(stateText, totalsText, "Throughput: error reported");
            });
        }

        private void ShowOrphanBalloon(string stateLabel)
        {
            var now = DateTime.UtcNow;
            // Balloons are throttled to one per two minutes. A warning 90 s after the last shown
            // one is dropped, and one 120 s or more later is shown.
            if (now - lastOrphanBalloonUtc < TimeSpan.FromMinutes(2))
            {
                return;
            }

            // The timestamp is updated before the balloon is posted, so the window counts from
            // when the request passed this check.
            lastOrphanBalloonUtc = now;

            RunOnUiThread(() =>
            {
                // The exception is caught inside the posted callback so a balloon failure is only
                // logged and does not escape onto the UI thread.
                try
                {
                    var label = string.IsNullOrWhiteSpace(stateLabel) ? "running" : stateLabel;
                    notifyIcon.ShowBalloonTip(
                        timeout: 7000,
                        tipTitle: "Live Gallery processing is still active",
                        tipText: $"The main window closed while processing was {label}. Use the tray menu to reopen or stop processing.",
                        tipIcon: ToolTipIcon.Info);
                }
                catch (Exception ex)
                {
                    LiveGalleryLogger.Instance?.LogWarning("TrayHost failed to show orphan balloon notification: " + ex.Message);
                }
            });
        }

        private void SetStatusText(string stateText, string totalsText, string throughputText)
        {
            // All three lines update together or not at all. One blank argument leaves every line
            // and the tooltip unchanged.
            if (string.IsNullOrWhiteSpace(stateText) || string.IsNullOrWhiteSpace(totalsText) || string.IsNullOrWhiteSpace(throughputText))
            {
                return;
            }

            if (notifyIcon.ContextMenuStrip is null)
            {
                return;
            }

            stateMenuItem.Text = stateText;
            totalsMenuItem.Text = totalsText;
            throughputMenuItem.Text = throughputText;
            // Resets the tooltip to a generic line. Callers that want specific tooltip text set it
            // after this call, as OnConnected and the snapshot handler do.
            SetNotifyIconText("Live Gallery background processing");
        }

        private void OnNotifyIconMouseUp(object? sender, MouseEventArgs e)
        {
            // Only the left button is handled here, because the menu assigned as ContextMenuStrip
            // already opens on a right click.
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            RunOnUiThread(() =>
            {
                var menu = notifyIcon.ContextMenuStrip;
                if (menu is null)
                {
                    return;
                }

                // Opens the same context menu at the pointer, so a left click behaves like a right
                // click.
                menu.Show(Cursor.Position);
            });
        }

        private static string BuildTooltipSummary(
            ServiceOrchestrator.ProcessingState state,
            int processed,
            int total,
            double percentage,
            double throughput,
            ProcessingPriority priority)
        {
            // Idle and any other state outside Running, Paused and Stopping collapse to "Not
            // Processing".
            if (state is not ServiceOrchestrator.ProcessingState.Running and not ServiceOrchestrator.ProcessingState.Paused and not ServiceOrchestrator.ProcessingState.Stopping)
            {
                return "Not Processing";
            }

            // Under en-US formatting, 1234 of 5000 at 24.68% gives "Processing 1,234/5,000 (25%)"
            // and a second line such as "Priority: Medium". F0 rounds the percentage.
            return $"Processing {processed:N0}/{total:N0} ({percentage:F0}%)\nPriority: {priority}";
        }

        private void SetNotifyIconText(string tooltipText)
        {
            var normalizedText = string.IsNullOrWhiteSpace(tooltipText) ? "Live Gallery" : tooltipText.Trim();
            // Text longer than 63 characters is cut to its first 63 rather than rejected, and
            // blank input becomes "Live Gallery".
            if (normalizedText.Length > 63)
            {
                normalizedText = normalizedText[..63];
            }

            notifyIcon.Text = normalizedText;
        }

        private void SetConnectionIndicator(bool isConnected)
        {
            connectionMenuItem.Text = isConnected ? "Worker: connected" : "Worker: disconnected";
        }

        private void UpdatePauseResumeLabel(ServiceOrchestrator.ProcessingState snapshotState, bool isPaused)
        {
            // In Idle there is nothing to pause, so the item is disabled and its label goes back
            // to "Pause".
            if (snapshotState == ServiceOrchestrator.ProcessingState.Idle)
            {
                pauseResumeMenuItem.Text = "Pause";
                pauseResumeMenuItem.Enabled = false;
                return;
            }

            pauseResumeMenuItem.Enabled = true;
            pauseResumeMenuItem.Text = isPaused ? "Resume" : "Pause";
        }

        private void UpdatePriorityChecks(ProcessingPriority currentPriority)
        {
            // Exactly one item is checked when the priority is Low, Medium or High. Any other
            // value leaves all three unchecked.
            lowPriorityMenuItem.Checked = currentPriority == ProcessingPriority.Low;
            mediumPriorityMenuItem.Checked = currentPriority == ProcessingPriority.Medium;
            highPriorityMenuItem.Checked = currentPriority == ProcessingPriority.High;
        }

        private async Task TogglePauseResumeAsync()
        {
            // Uses isPaused from the last snapshot. Before any snapshot it is false, so the first
            // click sends Pause.
            var command = isPaused ? CommandType.Resume : CommandType.Pause;
            await SendCommandAsync(command).ConfigureAwait(false);
        }

        private async Task SetPriorityAsync(ProcessingPriority priority)
        {
            // The payload is the enum name as text, for example "High".
            var commandDto = new CommandDto
            {
                Type = CommandType.SetPriority,
                Payload = priority.ToString()
            };
            await SendCommandAsync(commandDto).ConfigureAwait(false);
        }

        private async Task StopProcessingAsync()
        {
            await SendCommandAsync(CommandType.Stop).ConfigureAwait(false);
        }

        private async Task StopProcessingAndExitAsync()
        {
            RunOnUiThread(() =>
            {
                // These assignments are posted, so they run after the current handler yields. The
                // Shutdown command below may be sent before the flag is set.
                isShuttingDown = true;
                shutdownStatusMenuItem.Visible = true;
                SetNotifyIconText("Live Gallery — shutting down…");
            });

            await SendCommandAsync(CommandType.Shutdown).ConfigureAwait(false);

            LiveGalleryLogger.Instance?.LogInformation("TrayHost sent Shutdown command — waiting for worker to disconnect.");

            // Fallback: if the worker hasn't disconnected within 60 s (e.g. it hangs on a
            // long operation), ScheduleAutoExit will fire ExitThread anyway.
            RunOnUiThread(ScheduleAutoExit);
        }

        private async Task SendCommandAsync(CommandType commandType)
        {
            var commandDto = new CommandDto { Type = commandType };
            await SendCommandAsync(commandDto).ConfigureAwait(false);
        }

        /// <summary>
        /// Every send failure is caught and logged, never rethrown, so callers see a finished task
        /// whether or not the command reached the worker.
        /// </summary>
        private async Task SendCommandAsync(CommandDto command)
        {
            try
            {
                LiveGalleryLogger.Instance?.LogInformation($"TrayHost sending command: {command.Type} ({command.Payload ?? "no payload"})");
                await ipcClient.SendCommandAsync(command).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LiveGalleryLogger.Instance?.LogError(ex, $"TrayHost failed to send command {command.Type}.");
            }
        }

        /// <summary>
        /// Each click starts a new process with shell execute. It logs a warning and returns when
        /// neither executable exists, and a launch failure is only logged.
        /// </summary>
        private void ShowMainWindow()
        {
            try
            {
                // SyreTo.exe is tried first, then SyreTo.Winui3.exe, both in the
                // tray's own folder.
                var exePath = Path.Combine(AppContext.BaseDirectory, "SyreTo.exe");
                if (!File.Exists(exePath))
                {
                    exePath = Path.Combine(AppContext.BaseDirectory, "SyreTo.Winui3.exe");
                }

                if (!File.Exists(exePath))
                {
                    LiveGalleryLogger.Instance?.LogWarning("TrayHost could not find main app executable to open window.");
                    return;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true
                };

                Process.Start(startInfo);
                LiveGalleryLogger.Instance?.LogInformation("TrayHost launched main window process.");
            }
            catch (Exception ex)
            {
                LiveGalleryLogger.Instance?.LogError(ex, "TrayHost failed to launch main window.");
            }
        }

        private void ScheduleAutoExit()
        {
            // Any earlier countdown is cancelled first, so a new schedule always replaces the old
            // one rather than adding a second exit.
            CancelPendingAutoExit();

            pendingAutoExitCancellationTokenSource = new CancellationTokenSource();
            var token = pendingAutoExitCancellationTokenSource.Token;

            // Use a generous fallback delay when shutdown was explicitly requested so the
            // tray has time to receive the worker's disconnect before falling back.
            var delay = isShuttingDown ? TimeSpan.FromSeconds(60) : TimeSpan.FromSeconds(5);

            // If the token is cancelled before the task starts, Task.Run never runs the lambda. A
            // cancel during the delay throws OperationCanceledException, which is swallowed, so
            // cancelling simply ends the countdown.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delay, token).ConfigureAwait(false);
                    // ExitThread is posted so it runs on the UI thread that owns the message loop
                    // and the icon.
                    RunOnUiThread(() =>
                    {
                        LiveGalleryLogger.Instance?.LogInformation("TrayHost auto-exit triggered after processing stopped.");
                        ExitThread();
                    });
                }
                catch (OperationCanceledException)
                {
                }
            }, token);
        }

        private void CancelPendingAutoExit()
        {
            if (pendingAutoExitCancellationTokenSource is null)
            {
                return;
            }

            // Cancel wakes the pending Task.Delay before the source is disposed and cleared. The
            // task holds only its copied token.
            pendingAutoExitCancellationTokenSource.Cancel();
            pendingAutoExitCancellationTokenSource.Dispose();
            pendingAutoExitCancellationTokenSource = null;
        }

        /// <summary>
        /// Events are unhooked first so no new UI work is posted while tearing down. The icon is
        /// hidden before disposal so it leaves the notification area, and the base call ends the
        /// message loop.
        /// </summary>
        protected override void ExitThreadCore()
        {
            ipcClient.Connected -= OnConnected;
            ipcClient.Disconnected -= OnDisconnected;
            ipcClient.ProgressUpdateReceived -= OnProgressUpdateReceived;
            ipcClient.ErrorReceived -= OnErrorReceived;
            CancelPendingAutoExit();
            iconRegistrationRetryTimer.Stop();
            iconRegistrationRetryTimer.Tick -= OnIconRegistrationRetryTimerTick;
            iconRegistrationRetryTimer.Dispose();

            notifyIcon.MouseUp -= OnNotifyIconMouseUp;
            notifyIcon.Visible = false;
            notifyIcon.Dispose();

            base.ExitThreadCore();
        }

        private void RunOnUiThread(Action action)
        {
            ArgumentNullException.ThrowIfNull(action);

            // Post always queues and never runs inline, even when called on the UI thread. Actions
            // therefore run later, in the order they were posted, which the shutdown flag ordering
            // relies on.
            uiSynchronizationContext.Post(_ => action(), null);
        }
    }
}
