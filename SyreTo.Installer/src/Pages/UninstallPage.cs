/*
 * The page starts the uninstall as soon as it is entered. OnEnterAsync locks Back and Next,
 * enables Cancel and starts RunUninstallAsync without awaiting it. That method runs
 * InstallerManager.Uninstall on a worker task with a fresh cancellation source and copies each log
 * message into the read-only debug box. On success it closes the form after a short pause. On
 * cancellation or failure it resets the progress bar and re-enables Back, and a failure also adds
 * a retry button that runs RunUninstallAsync again. OnNextAsync reads the shared
 * uninstallSucceeded flag, and UI updates go through RunOnUi because the log callback can fire on
 * the worker task.
 */
using SyreTo.Installer.Core;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Forms = System.Windows.Forms;

namespace SyreTo.Installer.Pages
{
    public sealed class UninstallPage : WizardPageBase, IWizardPage
    {
        private readonly Label titleLabel;
        private readonly Label statusLabel;
        private readonly ProgressBar progressBar;
        private readonly Button cancelButton;
        private readonly FlowLayoutPanel buttonPanel;
        private readonly TextBox debugOutputBox;
        /// <summary>
        /// Holds the Environment.TickCount value, in milliseconds, of the last scroll to the end;
        /// AppendDebugOutput uses it to limit scrolling to at most once every 200 ms.
        /// </summary>
        private long lastDebugScrollMs;
        /// <summary>
        /// Set to true only after Uninstall returns without throwing; OnNextAsync returns this
        /// value.
        /// </summary>
        private bool uninstallSucceeded;
        /// <summary>
        /// A new source is made on each run, including retries, so Cancel always targets the
        /// current run; it is null before the first run.
        /// </summary>
        private CancellationTokenSource? cancellationSource;

        public UninstallPage()
        {
            Dock = DockStyle.Fill;
            Padding = new System.Windows.Forms.Padding(12);

            titleLabel = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Text = "Uninstalling SyreTo"
            };

            statusLabel = new Label
            {
                AutoSize = false,
                MaximumSize = new Size(800, 0),
                Text = "Please wait while SyreTo is being uninstalled."
            };

            progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Height = 18,
                Dock = DockStyle.Top,
                Margin = new System.Windows.Forms.Padding(0, 6, 0, 6)
            };

            // Cancel starts disabled and is enabled only while a run is in progress.
            cancelButton = new Button { Text = "Cancel", AutoSize = true, Enabled = false };
            cancelButton.Click += (s, e) => CancelOperation();

            debugOutputBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 9),
                Margin = new System.Windows.Forms.Padding(0),
                BorderStyle = BorderStyle.FixedSingle,
                WordWrap = false
            };

            buttonPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true
            };
            buttonPanel.Controls.Add(cancelButton);
            buttonPanel.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5
            };
            // The first three rows and the last are auto-sized, and row 3 takes the remaining
            // height, so the debug box absorbs any resize.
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

            Controls.Add(layout);
        }

        public Forms.UserControl Control => this;

        public PageButtonConfig ButtonConfig => new PageButtonConfig(false, false, false, "Next");

        public Task OnEnterAsync()
        {
            InstallerLogger.Info("Entered UninstallPage — auto-starting uninstall.");
            // Clears output left over from an earlier visit; any error is ignored so entering the
            // page cannot fail here.
            try { debugOutputBox.Clear(); } catch { }

            SetNextButtonEnabled(false);
            SetBackButtonEnabled(false);
            RunOnUi(() =>
            {
                progressBar.Style = ProgressBarStyle.Marquee;
                cancelButton.Enabled = true;
            });
            // The task is discarded so OnEnterAsync returns at once; RunUninstallAsync catches its
            // own exceptions.
            _ = RunUninstallAsync();
            return Task.CompletedTask;
        }

        private async Task RunUninstallAsync()
        {
            // Reset at the start so a retry after a failure never reports an earlier result.
            uninstallSucceeded = false;
            cancellationSource = new CancellationTokenSource();

            RunOnUi(() =>
            {
                progressBar.Style = ProgressBarStyle.Marquee;
                progressBar.Value = 0;
                statusLabel.Text = "Please wait while SyreTo is being uninstalled.";
                cancelButton.Enabled = true;
            });

            var manager = new InstallerManager();
            manager.LogMessage = (msg) =>
            {
                InstallerLogger.Info(msg);
                AppendDebugOutput(msg);
            };

            try
            {
                // Uninstall checks the token once the processes are stopped, so a cancel until then
                // keeps the program files.
                await Task.Run(() => manager.Uninstall(cancellationSource.Token), cancellationSource.Token);

                uninstallSucceeded = true;
                InstallerLogger.Info("Uninstall completed successfully.");
                AppendDebugOutput("Uninstall completed successfully.");
                AppendDebugOutput("Your photos and settings remain in their original locations.");

                RunOnUi(() =>
                {
                    progressBar.Style = ProgressBarStyle.Continuous;
                    progressBar.Value = 100;
                    cancelButton.Enabled = false;
                    statusLabel.Text = "Uninstall complete.";
                });

                // The pause leaves "Uninstall complete." on screen for 1.2 seconds before the form
                // closes; FindForm returns null if the page has no parent form, and then nothing
                // closes.
                await Task.Delay(1200);
                RunOnUi(() => FindForm()?.Close());
            }
            catch (OperationCanceledException)
            {
                InstallerLogger.Info("Uninstall cancelled by user.");
                AppendDebugOutput("Uninstall cancelled.");

                RunOnUi(() =>
                {
                    progressBar.Style = ProgressBarStyle.Continuous;
                    progressBar.Value = 0;
                    cancelButton.Enabled = false;
                    statusLabel.Text = "Uninstall was cancelled.";
                });

                // Back is re-enabled so the user can leave, while Next stays disabled because
                // uninstallSucceeded is false.
                SetBackButtonEnabled(true);
            }
            catch (Exception ex)
            {
                InstallerLogger.Error("Uninstall failed", ex);
                AppendDebugOutput("Uninstall failed: " + ex.Message + Environment.NewLine + ex.StackTrace);

                RunOnUi(() =>
                {
                    progressBar.Style = ProgressBarStyle.Continuous;
                    progressBar.Value = 0;
                    cancelButton.Enabled = false;
                    statusLabel.Text = "Uninstall failed. See log for details.";
                });

                SetBackButtonEnabled(true);
                // The retry reruns the whole method, which resets the flag, makes a new
                // cancellation source and restarts the marquee.
                ShowRetryButton(buttonPanel, RunUninstallAsync);
            }
        }

        private void CancelOperation()
        {
            try
            {
                // The null-conditional call covers a click before any run has created a source.
                cancellationSource?.Cancel();
                RunOnUi(() => { cancelButton.Enabled = false; });
            }
            catch (Exception ex)
            {
                InstallerLogger.Error("Failed to cancel uninstall", ex);
            }
        }

        public Task<bool> OnNextAsync()
        {
            // Returning false keeps the wizard on this page unless an uninstall has finished.
            return Task.FromResult(uninstallSucceeded);
        }

        private void AppendDebugOutput(string text)
        {
            RunOnUi(() =>
            {
                try
                {
                    debugOutputBox.AppendText(text + Environment.NewLine);

                    // Scrolling is throttled. For example, if the last scroll was at 1000 ms, a
                    // line arriving at 1150 ms (150 ms later) is appended without scrolling, and
                    // one arriving at 1250 ms scrolls and sets the mark to 1250.
                    long nowTick = Environment.TickCount;
                    if (nowTick - lastDebugScrollMs > 200)
                    {
                        debugOutputBox.SelectionStart = debugOutputBox.Text.Length;
                        debugOutputBox.ScrollToCaret();
                        lastDebugScrollMs = nowTick;
                    }
                }
                catch { }
            });
        }
    }
}
