/*
 * Runs the update as soon as the page is shown and reports its progress on screen. OnEnterAsync
 * starts RunUpdateAsync without awaiting it. That method first makes sure the application is
 * closed, asking the user through a Retry/Cancel loop if needed. It then calls
 * InstallerManager.CheckUpdate with a token that the Cancel button can trip, and records the
 * outcome in updateSucceeded, which OnNextAsync hands back to the wizard. Manager log lines go
 * both to InstallerLogger and to the read-only text box, and every UI change goes through RunOnUi.
 * On success the page advances itself; on cancel or failure it re-enables Back, and failure also
 * adds a Try Again button that reruns the same method.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SyreTo.Installer.Core;

namespace SyreTo.Installer.Pages
{
    /// <summary>
    /// Page that handles updating the application by downloading and installing updates.
    /// </summary>
    public sealed class UpdatePage : WizardPageBase, IWizardPage
    {
        private readonly Label titleLabel;
        private readonly Label statusLabel;
        private readonly ProgressBar progressBar;
        private readonly Button cancelButton;
        private readonly FlowLayoutPanel buttonPanel;
        private readonly TextBox debugOutputBox;
        /// <summary>
        /// Tick of the last forced scroll, used to scroll at most once per 200 ms: with a scroll at
        /// 1000, a line at 1150 does not scroll and a line at 1250 does.
        /// </summary>
        private long lastDebugScrollMs;

        /// <summary>
        /// Reset at the start of every run and set only after CheckUpdate returns, so a cancelled
        /// or failed run leaves it false.
        /// </summary>
        private bool updateSucceeded;

        /// <summary>
        /// Replaced on every run, including retries, so a token tripped during an earlier run does
        /// not cancel the next one.
        /// </summary>
        private CancellationTokenSource? cancellationSource;

        public UpdatePage()
        {
            this.Dock = DockStyle.Fill;
            this.Padding = new Padding(12);

            titleLabel = new Label
            {
                AutoSize = true,
                Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold),
                Text = "Updating SyreTo"
            };

            statusLabel = new Label
            {
                AutoSize = false,
                MaximumSize = new System.Drawing.Size(800, 0),
                Text = "Please wait while SyreTo is being updated."
            };

            progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Height = 18,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 6, 0, 6)
            };

            // Disabled until a run starts; the run code enables it and disables it again on every
            // outcome.
            cancelButton = new Button
            {
                Text = "Cancel",
                AutoSize = true,
                Enabled = false
            };
            cancelButton.Click += (s, e) => CancelOperation();

            debugOutputBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Font = new System.Drawing.Font("Consolas", 9),
                Margin = new Padding(0),
                BorderStyle = BorderStyle.FixedSingle,
                WordWrap = false
            };
            buttonPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true };
            buttonPanel.Controls.Add(cancelButton);
            buttonPanel.Margin = new Padding(0, 8, 0, 0);

            // Only row 3 is percent-sized, so the debug box takes all height left after the
            // auto-sized title, status, bar and button rows.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            layout.Controls.Add(titleLabel, 0, 0);
            layout.Controls.Add(statusLabel, 0, 1);
            layout.Controls.Add(progressBar, 0, 2);
            layout.Controls.Add(debugOutputBox, 0, 3);
            layout.Controls.Add(buttonPanel, 0, 4);

            this.Controls.Add(layout);
        }

        public UserControl Control => this;

        /// <summary>
        /// Every shell button is hidden, so this page drives navigation itself, through
        /// AutoAdvanceAsync on success and SetBackButtonEnabled on cancel or failure.
        /// </summary>
        public PageButtonConfig ButtonConfig => new(
            ShowBack: false,
            ShowNext: false,
            ShowCancel: false,
            NextText: "Next");

        /// <summary>
        /// Returns at once so the shell is not blocked while the update runs; the discarded task
        /// reports its own outcome through the UI and the logger.
        /// </summary>
        public Task OnEnterAsync()
        {
            InstallerLogger.Info("Entered UpdatePage - auto-starting update");
            // Clears output left from an earlier visit to this page.
            try { debugOutputBox.Clear(); } catch { }
            SetNextButtonEnabled(false);
            SetBackButtonEnabled(false);
            RunOnUi(() => { progressBar.Style = ProgressBarStyle.Marquee; cancelButton.Enabled = true; });
            _ = RunUpdateAsync();
            return Task.CompletedTask;
        }

        private async Task RunUpdateAsync()
        {
            // Resets the state here rather than in OnEnterAsync because the Try Again button calls
            // this method directly.
            updateSucceeded = false;
            cancellationSource = new CancellationTokenSource();

            RunOnUi(() =>
            {
                progressBar.Style = ProgressBarStyle.Marquee;
                progressBar.Value = 0;
                statusLabel.Text = "Please wait while SyreTo is being updated.";
                cancelButton.Enabled = true;
            });

            var installerManager = new InstallerManager();

            // Route InstallerManager log messages to the debug window
            installerManager.LogMessage = (msg) =>
            {
                InstallerLogger.Info(msg);
                AppendDebugOutput(msg);
            };

            // If the running check throws, the application is treated as not running and the
            // update goes ahead; PromptUserToCloseApp instead aborts when the same check throws.
            bool IsRunning()
            {
                try
                {
                    return installerManager.IsAppRunning();
                }
                catch
                {
                    return false;
                }
            }

            if (IsRunning())
            {
                bool shouldProceed = false;
                // The prompt result comes back through the captured shouldProceed; RunOnUi runs
                // the lambda inline unless it is called off the UI thread after the page's handle
                // exists.
                RunOnUi(() =>
                {
                    shouldProceed = PromptUserToCloseApp(installerManager);
                });

                if (!shouldProceed)
                {
                    RunOnUi(() =>
                    {
                        progressBar.Style = ProgressBarStyle.Blocks;
                        progressBar.Value = 0;
                        cancelButton.Enabled = false;
                        statusLabel.Text = "Update cancelled — application was still running.";
                    });
                    SetBackButtonEnabled(true);
                    return;
                }
            }

            try
            {
                // After ConfigureAwait(false) the rest of this method may run off the UI thread,
                // which is why each later control change is wrapped in RunOnUi.
                var updated = await installerManager.CheckUpdate(installerManager.GetDefaultInstallPath(), allowDangerous: true, cancellationSource.Token).ConfigureAwait(false);
                updateSucceeded = true;

                // For example, two returned entries named A and B give "Updated 2 component(s): A,
                // B"; an empty list gives the up-to-date message.
                string summary = updated.Count == 0
                    ? "Everything is already up to date."
                    : $"Updated {updated.Count} component(s): {string.Join(", ", updated.ConvertAll(p => p.Name))}";
                InstallerLogger.Info(summary);
                AppendDebugOutput(summary);

                RunOnUi(() =>
                {
                    progressBar.Style = ProgressBarStyle.Blocks;
                    progressBar.Value = 100;
                    cancelButton.Enabled = false;
                    statusLabel.Text = updated.Count == 0 ? "Already up to date." : "Update complete.";
                });

                // Gives the user time to read the final status; AutoAdvanceAsync(0) then triggers
                // Next without further delay, and OnNextAsync returns true because updateSucceeded
                // is already set.
                await Task.Delay(1200);
                await AutoAdvanceAsync(0);
            }
            catch (OperationCanceledException)
            {
                InstallerLogger.Info("Update cancelled by user.");
                AppendDebugOutput("Update cancelled.");
                RunOnUi(() =>
                {
                    progressBar.Style = ProgressBarStyle.Blocks;
                    progressBar.Value = 0;
                    cancelButton.Enabled = false;
                    statusLabel.Text = "Update was cancelled.";
                });
                SetBackButtonEnabled(true);
            }
            catch (Exception ex)
            {
                InstallerLogger.Error("Update failed", ex);
                AppendDebugOutput("Update failed: " + ex.Message + Environment.NewLine + ex.StackTrace);
                RunOnUi(() =>
                {
                    progressBar.Style = ProgressBarStyle.Blocks;
                    progressBar.Value = 0;
                    cancelButton.Enabled = false;
                    statusLabel.Text = "Update failed. See log for details.";
                });
                SetBackButtonEnabled(true);
                // The retry reruns this method, which builds a new token source and resets the UI
                // and the success flag before trying again.
                ShowRetryButton(buttonPanel, RunUpdateAsync);
            }
        }

        /// <summary>
        /// Also disables the button, so a run can be cancelled by only one click.
        /// </summary>
        private void CancelOperation()
        {
            try
            {
                // Null before the first run; cancelling twice is harmless. The update stops before
                // its next component.
                cancellationSource?.Cancel();
                RunOnUi(() => {
                    cancelButton.Enabled = false;
                });
            }
            catch (Exception ex)
            {
                InstallerLogger.Error("Failed to cancel update", ex);
            }
        }

        /// <summary>
        /// Loops until the check confirms the application has closed (true), or the user presses
        /// Cancel, the dialog cannot be shown or the check throws (false in each case).
        /// </summary>
        private bool PromptUserToCloseApp(InstallerManager installerManager)
        {
            while (true)
            {
                DialogResult result;
                try
                {
                    result = MessageBox.Show(
                        FindForm(),
                        "SyreTo appears to be running. Please close the application before updating."
                        + "\n\nClick Retry after closing, or Cancel to abort the update.",
                        "Application Running",
                        MessageBoxButtons.RetryCancel,
                        MessageBoxIcon.Warning);
                }
                catch
                {
                    AppendDebugOutput("Unable to show dialog. Aborting update.");
                    return false;
                }

                if (result == DialogResult.Cancel)
                {
                    AppendDebugOutput("User cancelled update — application was still running.");
                    return false;
                }

                try
                {
                    if (!installerManager.IsAppRunning())
                    {
                        AppendDebugOutput("Application closed. Proceeding with update.");
                        return true;
                    }
                    AppendDebugOutput("Application still running after user retry.");
                }
                catch (Exception ex)
                {
                    InstallerLogger.Error("Error checking if app is running", ex);
                    AppendDebugOutput($"Error checking app status: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// The wizard can leave this page only after a successful run; before a run finishes, and
        /// after a cancel or failure, this returns false.
        /// </summary>
        public Task<bool> OnNextAsync()
        {
            return Task.FromResult(updateSucceeded);
        }

        // Append a line to the debug output window on the UI thread and scroll to end
        private void AppendDebugOutput(string text)
        {
            RunOnUi(() =>
            {
                try
                {
                    debugOutputBox.AppendText(text + Environment.NewLine);
                    // Lines are still appended on every call; only the move to the end is
                    // throttled by the 200 ms gap, so bursts of log lines do not scroll once per
                    // line.
                    long now = Environment.TickCount;
                    if (now - lastDebugScrollMs > 200)
                    {
                        debugOutputBox.SelectionStart = debugOutputBox.Text.Length;
                        debugOutputBox.ScrollToCaret();
                        lastDebugScrollMs = now;
                    }
                }
                catch { }
            });
        }
    }
}
