/*
 * Builds the last wizard page. It confirms the install, shows the gallery folder from
 * InstallerSession, and offers a launch checkbox that is ticked by default. OnEnterAsync refreshes
 * the folder label. OnNextAsync reads the checkbox, looks for the app executable under the default
 * install root, and starts it with a pipe name taken from a LaunchAckServer. It then shows a
 * status label and waits up to 30 seconds for the app to acknowledge over that pipe, and hands off
 * to the crash diagnostics helper if nothing arrives. Every return statement in OnNextAsync
 * returns true, so a missing file, a failed start or a timeout does not hold the wizard on this
 * page.
 */
using SyreTo.Installer.Core;
using System.Drawing;
using System.Windows.Forms;

namespace SyreTo.Installer.Pages
{
    /// <summary>
    /// Final wizard page — informational "installation complete" notice plus a
    /// single checkbox so the user can decide whether to launch the app
    /// straight away. The Finish button calls OnNextAsync, which launches the
    /// app when the checkbox is ticked.
    /// </summary>
    public sealed class OptionsPage : UserControl, IWizardPage
    {
        private readonly CheckBox checkboxStartApp;
        private readonly Label galleryRootValueLabel;
        /// <summary>
        /// Created lazily by ShowLaunchStatus the first time a message is shown; it stays null when
        /// the app is not launched.
        /// </summary>
        private Label? _launchStatusLabel;

        public OptionsPage()
        {
            Dock = DockStyle.Fill;
            Padding = new Padding(32, 24, 32, 16);

            var titleLabel = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                ForeColor = Color.FromArgb(26, 115, 232),
                Text = "Installation complete!",
                Margin = new Padding(0, 0, 0, 8),
            };

            var messageLabel = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(760, 0),
                Font = new Font("Segoe UI", 10F),
                Text = "SyreTo has been installed and is ready to use. Your gallery database has been created and is ready for your photos.",
                Margin = new Padding(0, 0, 0, 20),
            };

            // Tinted box grouping the folder caption and path; GrowAndShrink sizes it to the
            // path's width rather than a fixed width.
            var locationBox = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.FromArgb(240, 244, 255),
                Padding = new Padding(14, 10, 14, 10),
                Margin = new Padding(0, 0, 0, 20),
            };

            var galleryRootLabel = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(68, 68, 68),
                Text = "Gallery storage folder",
                Margin = new Padding(0, 0, 0, 2),
            };

            // Filled from the session here and again in OnEnterAsync, so the label shows the path
            // as it stands when the page is entered, not only at construction.
            galleryRootValueLabel = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5F),
                ForeColor = Color.FromArgb(26, 115, 232),
                Text = InstallerSession.GalleryRootPath,
                Margin = new Padding(0),
            };

            var locationInner = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Dock = DockStyle.Fill,
                Padding = new Padding(0),
            };
            locationInner.Controls.Add(galleryRootLabel);
            locationInner.Controls.Add(galleryRootValueLabel);
            locationBox.Controls.Add(locationInner);

            checkboxStartApp = new CheckBox
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5F),
                Text = "Launch SyreTo now",
                Checked = true,
                // FlowLayoutPanel ignores Dock and lays children out from Margin only —
                // zero out the left margin so the checkbox sits flush with the locationBox
                // panel above it, which is already indented by its own Padding.
                Margin = new Padding(0, 0, 0, 0),
            };

            // Single top-down column holding all visible content; WrapContents false keeps every
            // item in that one column however narrow the page becomes.
            var content = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                WrapContents = false,
                Padding = new Padding(0),
            };

            content.Controls.Add(titleLabel);
            content.Controls.Add(messageLabel);
            content.Controls.Add(locationBox);
            content.Controls.Add(checkboxStartApp);

            // One-cell table that fills the page and hosts the content column; the launch status
            // label is later added beside it, directly to this control.
            var layoutHost = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 1,
            };

            layoutHost.Controls.Add(content, 0, 0);
            Controls.Add(layoutHost);
        }

        public UserControl Control => this;

        /// <summary>
        /// Back is hidden and Next is relabelled Finish; a new config object is built on each read
        /// of the property.
        /// </summary>
        public PageButtonConfig ButtonConfig => new(
            ShowBack: false,
            ShowNext: true,
            IsWaitingForInstall: false,
            NextText: "Finish");

        public Task OnEnterAsync()
        {
            InstallerLogger.Info("Entered OptionsPage");
            galleryRootValueLabel.Text = InstallerSession.GalleryRootPath;
            return Task.CompletedTask;
        }

        public async Task<bool> OnNextAsync()
        {
            // Read once, before any await, while still on the UI thread.
            var shouldStart = checkboxStartApp.Checked;
            InstallerLogger.Info($"Start app preference: {(shouldStart ? "yes" : "no")}");

            // Unticked means there is nothing to launch, so the wizard may finish at once.
            if (!shouldStart)
            {
                return true;
            }

            // The exe is expected at <default install root>\App\SyreTo.exe. Keep this in
            // step with where the installer copies the app, or the launch is silently skipped.
            var manager = new InstallerManager();
            var installRoot = manager.GetDefaultInstallPath();
            var appFolderPath = Path.Combine(installRoot, "App");
            var exePath = Path.Combine(appFolderPath, "SyreTo.exe");

            // A missing executable leaves only a log entry; no dialog is shown and the wizard
            // still finishes.
            if (!File.Exists(exePath))
            {
                InstallerLogger.Info($"App executable not found at {exePath}");
                return true;
            }

            // The pipe server is created before the process so its name can go on the command
            // line; using disposes it when OnNextAsync returns, after the wait.
            using var ackServer = new LaunchAckServer();

            try
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = $"--installer-pipe {ackServer.PipeName}",
                    UseShellExecute = false,
                };
                // UseShellExecute false starts the file directly as a process rather than through
                // the shell.
                System.Diagnostics.Process.Start(startInfo);
                InstallerLogger.Info($"Launched app: {exePath} (pipe: {ackServer.PipeName})");
            }
            catch (Exception ex)
            {
                // A failed start is logged and not retried; there is no app to wait for, so the
                // wait and crash check are skipped.
                InstallerLogger.Error("Failed to launch app after install", ex);
                return true;
            }

            ShowLaunchStatus("Waiting for SyreTo to start…");

            // ConfigureAwait(false) lets the code after this await resume off the UI thread, which
            // is why ShowLaunchStatus and the crash check both marshal back with Invoke.
            var ackReceived = await ackServer.WaitForAckAsync(
                TimeSpan.FromSeconds(30),
                msg => InstallerLogger.Info(msg)).ConfigureAwait(false);

            // Null hides the waiting message whether the ack arrived or the 30 seconds ran out.
            ShowLaunchStatus(null);

            if (ackReceived)
            {
                InstallerLogger.Info("Launch ack received — app started successfully.");
            }
            else
            {
                InstallerLogger.Info("Launch ack timed out — checking for crash logs.");
                // Invoke on the UI thread: CheckAndPrompt shows a modal dialog and
                // we must not show one from a thread-pool callback.
                Invoke(() =>
                    Helpers.CrashDiagnosticsHelper.CheckAndPrompt(appFolderPath, 60));
            }

            // Returned whether or not the ack arrived.
            return true;
        }

        // Shows or clears the "Waiting for app to start…" status label on this page.
        // Marshals to the UI thread when called from another thread.
        private void ShowLaunchStatus(string? message)
        {
            // Re-enters itself on the UI thread; Invoke blocks the caller until the label update
            // is done.
            if (InvokeRequired)
            {
                Invoke(() => ShowLaunchStatus(message));
                return;
            }

            // Null hides the label but keeps it for reuse; if it was never created there is
            // nothing to hide.
            if (message is null)
            {
                if (_launchStatusLabel is not null)
                    _launchStatusLabel.Visible = false;
                return;
            }

            if (_launchStatusLabel is null)
            {
                _launchStatusLabel = new Label
                {
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9.5F, FontStyle.Italic),
                    ForeColor = Color.FromArgb(68, 68, 68),
                };
                Controls.Add(_launchStatusLabel);
                // Added straight to the page rather than the layout and brought to front so it
                // draws over the layout host that fills the page; its position is computed once
                // from the height at creation, so a later resize does not move it.
                _launchStatusLabel.BringToFront();
                // Position it near the bottom of the page
                _launchStatusLabel.Location = new Point(Padding.Left, Height - 40);
            }

            _launchStatusLabel.Text = message;
            _launchStatusLabel.Visible = true;
        }
    }
}
