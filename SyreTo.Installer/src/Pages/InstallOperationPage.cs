using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using SyreTo.Installer.Core;
using SyreTo.Installer.Models;

namespace SyreTo.Installer.Pages
{
    /// <summary>
    /// Installs (or, in repair mode, reinstalls) the newest build listed in the builds feed's
    /// builds.json into the install root, after checking the package's SHA-256. Running SyreTo
    /// processes are stopped first. A fresh install then names the chosen gallery folder in the
    /// programs' settings file and creates the database with the installed migration manager; a
    /// repair reads the folder back from that file. Moves on by itself when done; a failure offers Try Again.
    /// </summary>
    public sealed class InstallOperationPage : WizardPageBase, IWizardPage
    {
        public enum Mode { Install, Repair }

        private const string CatalogName = "builds.json";

        private readonly Mode mode;
        private readonly Label statusLabel;
        private readonly ProgressBar progressBar;
        private readonly TextBox logBox;
        private readonly FlowLayoutPanel buttonPanel;
        private bool succeeded;
        private bool isWorking;

        public InstallOperationPage(Mode mode)
        {
            this.mode = mode;
            Dock = DockStyle.Fill;
            Padding = new Padding(12);

            var titleLabel = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Text = mode == Mode.Repair ? "Repairing SyreTo" : "Installing SyreTo",
            };
            statusLabel = new Label { AutoSize = true, MaximumSize = new Size(700, 0), Text = "Please wait…" };
            progressBar = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Height = 18, Dock = DockStyle.Top };
            logBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 9),
                WordWrap = false,
            };
            buttonPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true };

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(titleLabel, 0, 0);
            layout.Controls.Add(statusLabel, 0, 1);
            layout.Controls.Add(progressBar, 0, 2);
            layout.Controls.Add(logBox, 0, 3);
            layout.Controls.Add(buttonPanel, 0, 4);
            Controls.Add(layout);
        }

        public UserControl Control => this;

        public PageButtonConfig? ButtonConfig => new(ShowBack: false, ShowNext: true, ShowCancel: true, NextText: "Next", IsWaitingForInstall: true);

        public Task OnEnterAsync()
        {
            InstallerLogger.Info($"Entered InstallOperationPage ({mode}).");
            SetNextButtonEnabled(false);
            // Coming back after success does not reinstall. The work is started without awaiting
            // it, so entering the page returns at once.
            if (!succeeded)
                _ = RunAsync();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Next is accepted only after a run has succeeded.
        /// </summary>
        public Task<bool> OnNextAsync() => Task.FromResult(succeeded);

        private async Task RunAsync()
        {
            // Stops a second run from starting while one is in progress, whether from re-entry or
            // Try Again.
            if (isWorking) return;
            isWorking = true;
            RunOnUi(() =>
            {
                progressBar.Style = ProgressBarStyle.Marquee;
                statusLabel.Text = "Please wait…";
            });
            try
            {
                var manager = new InstallerManager { LogMessage = Log };
                var installRoot = manager.GetDefaultInstallPath();

                // Runs before any file is replaced, so running SyreTo processes do not hold files
                // in the install root.
                await manager.StopAppProcessesAsync(PromptCloseApp).ConfigureAwait(false);

                Log($"Reading {CatalogName} from the builds feed…");
                var catalog = JsonSerializer.Deserialize<List<BuildEntry>>(
                    await InstallerManager.ReadFeedTextAsync(CatalogName).ConfigureAwait(false),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // Takes the entry with the latest BuildDate among those naming a zip. A null or
                // empty catalog throws and ends in Try Again.
                var build = catalog?.Where(b => !string.IsNullOrEmpty(b.Zip)).OrderByDescending(b => b.BuildDate).FirstOrDefault()
                    ?? throw new InvalidOperationException($"{CatalogName} lists no build.");
                Log($"Build {build.BuildDate} {build.Commit}: {build.Summary}");

                Log($"Installing {build.Zip} into {installRoot}…");
                if (!await InstallerManager.InstallFromFeedAsync(build.Zip!, build.Sha256 ?? string.Empty, installRoot).ConfigureAwait(false))
                    throw new InvalidOperationException($"{build.Zip} does not match its SHA-256 or could not be extracted.");

                // Only a fresh install creates the gallery folder, the settings file and the
                // database. Repair keeps them and keeps the session value when the file yields
                // null.
                if (mode == Mode.Install)
                {
                    Directory.CreateDirectory(InstallerSession.GalleryRootPath);
                    Log($"Gallery storage folder: {InstallerSession.GalleryRootPath}");
                    var settingsPath = InstallerManager.SaveGalleryRoot(InstallerSession.GalleryRootPath);
                    Log($"Settings file: {settingsPath}");
                    // Any nonzero exit code from the migration manager fails the install.
                    if (await manager.RunMigrationManagerAsync(installRoot, settingsPath).ConfigureAwait(false) != 0)
                        throw new InvalidOperationException("The gallery database could not be created.");
                }
                else
                    InstallerSession.GalleryRootPath = InstallerManager.ReadGalleryRoot() ?? InstallerSession.GalleryRootPath;
                ShortcutHelper.CreateStartMenuShortcut(Path.Combine(installRoot, "App", "SyreTo.exe"), "SyreTo");

                // Set before Next is enabled, so OnNextAsync accepts the click.
                succeeded = true;
                Log(mode == Mode.Repair ? "Repair completed." : "Installation completed.");
                RunOnUi(() =>
                {
                    progressBar.Style = ProgressBarStyle.Continuous;
                    progressBar.Value = 100;
                    statusLabel.Text = mode == Mode.Repair ? "SyreTo has been repaired." : "SyreTo has been installed.";
                });
                SetNextButtonEnabled(true);
                isWorking = false;
                await AutoAdvanceAsync(800);
            }
            catch (Exception ex)
            {
                InstallerLogger.Error($"InstallOperationPage ({mode}) failed", ex);
                Log("Failed: " + ex.Message);
                RunOnUi(() =>
                {
                    progressBar.Style = ProgressBarStyle.Continuous;
                    progressBar.Value = 0;
                    statusLabel.Text = (mode == Mode.Repair ? "Repair" : "Installation") + " failed. See the log for details.";
                });
                isWorking = false;
                // Try Again reruns the whole sequence, including stopping processes and installing
                // the package again.
                ShowRetryButton(buttonPanel, RunAsync);
            }
        }

        private bool PromptCloseApp()
        {
            var answer = DialogResult.Cancel;
            // The worker runs off the UI thread after ConfigureAwait(false), so the dialog is
            // marshalled and waited on. Cancel is the answer if it never runs.
            RunOnUiAndWait(() => answer = MessageBox.Show(FindForm(),
                "SyreTo is still running. Please close it, then click OK to continue.",
                "Close SyreTo", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning));
            return answer == DialogResult.OK;
        }

        private void RunOnUiAndWait(Action action)
        {
            // Invoke blocks until the UI thread has run the action, so the caller sees its side
            // effects.
            if (InvokeRequired) Invoke(action); else action();
        }

        private void Log(string message)
        {
            InstallerLogger.Info(message);
            // Called from worker threads. The log file is written first, and the text box update
            // is marshalled to the UI thread.
            RunOnUi(() => logBox.AppendText(message + Environment.NewLine));
        }
    }
}
