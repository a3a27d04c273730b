/*
 * Runs a one-item checklist page that checks for Windows App SDK 1.8 and installs it through
 * RuntimeChecker when it is missing. RunAsync does the work and is started both by OnEnterAsync
 * and by the Retry button. A flag stops a second run from starting while one is under way. Each
 * step updates the page through small helpers that marshal to the UI thread when needed, setting
 * the item row's symbol, colour and text, the marquee bar, the progress label and the status
 * detail. The outcome is kept in _isAppSdkInstalled, which OnNextAsync returns as its answer.
 */
using SyreTo.Installer.Core;
using System.Drawing;
using System.Windows.Forms;

namespace SyreTo.Installer.Pages
{
    /// <summary>
    /// Prerequisites page.
    ///
    /// Checks whether Windows App SDK 1.8 is installed and, when it is missing,
    /// installs it via winget.
    ///
    /// The page only permits Next once the SDK is confirmed installed.
    /// A Retry button lets users recover from any failure.
    /// </summary>
    public sealed class PrerequisitesPage : WizardPageBase, IWizardPage
    {
        /// <summary>
        /// Pending covers both "not checked yet" and "in progress"; SetItemState's default arms map
        /// it to the grey dot.
        /// </summary>
        private enum ItemState { Pending, Ok, Fail }

        // Colors
        private static readonly Color ColorPending = Color.FromArgb(160, 160, 160);
        private static readonly Color ColorOk = Color.FromArgb(0, 153, 76);
        private static readonly Color ColorFail = Color.FromArgb(200, 30, 30);

        // Symbols (Segoe UI Symbol - no emoji)
        private const string SymbolPending = "●";
        private const string SymbolOk = "✔";
        private const string SymbolFail = "✖";

        private readonly Label titleLabel;
        private readonly Label subtitleLabel;
        private readonly ProgressBar progressBar;
        private readonly Label progressLabel;
        private readonly TableLayoutPanel appSdkRow;
        private readonly Label appSdkSymbol;
        private readonly Label appSdkText;
        private readonly Label statusDetailLabel;
        private readonly Button retryButton;

        /// <summary>
        /// Written only at the end of a RunAsync that got past the check and any install; an
        /// exception before that leaves the previous value, which is false on the first run.
        /// </summary>
        private bool _isAppSdkInstalled;

        /// <summary>
        /// Guard for RunAsync: set at its start and cleared in its finally, so an Enter and a Retry
        /// that overlap run the check only once.
        /// </summary>
        private bool _isWorking;


        public PrerequisitesPage()
        {
            Dock = DockStyle.Fill;
            Padding = new Padding(24, 20, 24, 12);

            titleLabel = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                Text = "Installing prerequisites",
                Margin = new Padding(0, 0, 0, 4),
            };

            subtitleLabel = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(700, 0),
                Font = new Font("Segoe UI", 9.5F),
                ForeColor = SystemColors.GrayText,
                Text = "SyreTo requires Windows App SDK 1.8. If it is missing it will be installed automatically.",
                Margin = new Padding(0, 0, 0, 8),
            };

            progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                Height = 4,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Visible = false,
            };

            // Fixed 4-pixel wrapper keeps row 2 the same height, so showing or hiding the bar
            // inside it does not shift the rows below.
            var progressWrapper = new Panel
            {
                Dock = DockStyle.Top,
                Height = 4,
                Margin = new Padding(0, 0, 0, 4),
                Padding = new Padding(0),
            };
            progressWrapper.Controls.Add(progressBar);

            // Hidden until SetProgress receives a non-empty message.
            progressLabel = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 9F),
                ForeColor = SystemColors.GrayText,
                Text = string.Empty,
                Margin = new Padding(0, 0, 0, 4),
                Visible = false,
            };

            appSdkSymbol = BuildSymbolLabel();
            appSdkText = BuildItemLabel("Windows App SDK 1.8");
            appSdkRow = BuildItemRow(appSdkSymbol, appSdkText);

            statusDetailLabel = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(700, 0),
                Font = new Font("Segoe UI", 9F),
                ForeColor = SystemColors.GrayText,
                Text = string.Empty,
                Margin = new Padding(0, 10, 0, 0),
                Visible = false,
            };

            retryButton = new Button
            {
                Text = "Retry",
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 0),
                Visible = false,
            };
            // Retry reruns the whole check-and-install sequence; failures inside RunAsync's try
            // block are caught there rather than escaping the async handler.
            retryButton.Click += async (_, _) => await RunAsync();

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 7,
                Margin = new Padding(0),
                Padding = new Padding(0),
            };

            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            // Row 0: Title
            // Row 1: Subtitle
            // Row 2: Progress bar
            // Row 3: Progress label
            // Row 4: Windows App SDK item row
            // Row 5: Status detail
            // Row 6: Retry button
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The last row takes the remaining height, so rows 0 to 5 stay compact at the top and
            // the Retry row absorbs the slack.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            layout.Controls.Add(titleLabel, 0, 0);
            layout.Controls.Add(subtitleLabel, 0, 1);
            layout.Controls.Add(progressWrapper, 0, 2);
            layout.Controls.Add(progressLabel, 0, 3);
            layout.Controls.Add(appSdkRow, 0, 4);
            layout.Controls.Add(statusDetailLabel, 0, 5);
            layout.Controls.Add(retryButton, 0, 6);

            Controls.Add(layout);
        }

        // ------------------------------------------------------------------ //
        // IWizardPage
        // ------------------------------------------------------------------ //

        public UserControl Control => this;

        /// <summary>
        /// The page turns Next on and off itself through SetNextButtonEnabled as the check
        /// progresses.
        /// </summary>
        public PageButtonConfig ButtonConfig => new(
            ShowBack: false,
            ShowNext: true,
            IsWaitingForInstall: true,
            NextText: "Next");

        // ------------------------------------------------------------------ //

        public async Task OnEnterAsync()
        {
            // Disabled before RunAsync so Next stays off even if RunAsync's guard returns early
            // because a run is already under way.
            SetNextButtonEnabled(false);
            await RunAsync();
        }

        public Task<bool> OnNextAsync()
        {
            // The flag changes only inside RunAsync, so an SDK installed by hand is recognised
            // only after Retry or re-entering the page reruns the check.
            if (!_isAppSdkInstalled)
            {
                MessageBox.Show(
                    this,
                    "Windows App SDK 1.8 could not be installed. Please retry or install it manually.",
                    "Prerequisites missing",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            // Returns false after the warning; true needs a run that found or installed the SDK.
            return Task.FromResult(_isAppSdkInstalled);
        }

        // ------------------------------------------------------------------ //
        // Core check + install logic
        // ------------------------------------------------------------------ //

        private async Task RunAsync()
        {
            // A second trigger while a run is in progress is dropped silently, not queued.
            if (_isWorking)
                return;

            _isWorking = true;
            try
            {
                // Resets the page from any earlier failed run: bar on, Next off, Retry and the
                // detail hidden, and the item greyed.
                SetWorking(true);
                SetNextButtonEnabled(false);
                retryButton.Visible = false;
                SetStatusDetail(string.Empty, false);
                SetProgress("Checking installed components...");
                SetItemState(appSdkSymbol, appSdkText, ItemState.Pending, "Checking...");

                var installed = await RuntimeChecker.IsWindowsAppSdkInstalledAsync();
                SetItemState(
                    appSdkSymbol,
                    appSdkText,
                    installed ? ItemState.Ok : ItemState.Fail,
                    installed ? "Windows App SDK 1.8" : "Windows App SDK 1.8 — not found");

                if (!installed)
                {
                    SetProgress("Installing Windows App SDK 1.8 via winget...");
                    SetItemState(appSdkSymbol, appSdkText, ItemState.Pending, "Windows App SDK 1.8 — installing...");

                    // Uses null for the first argument and the session's AdvancedMode; only
                    // IsSuccessful, Message and RestartRequired are read from the result.
                    var result = await RuntimeChecker.InstallWindowsAppSdkAsync(null, InstallerSession.AdvancedMode);
                    installed = result.IsSuccessful;

                    SetItemState(
                        appSdkSymbol,
                        appSdkText,
                        installed ? ItemState.Ok : ItemState.Fail,
                        installed ? "Windows App SDK 1.8" : $"Windows App SDK 1.8 — failed ({result.Message})");

                    // Checked regardless of IsSuccessful; the dialog is modal, so the run pauses
                    // until it is closed and then continues with the same outcome.
                    if (result.RestartRequired)
                    {
                        HandleRestartRequired("Windows App SDK");
                    }
                }

                // Stored before any UI reaction so OnNextAsync sees the result even if the user
                // presses Next during AutoAdvanceAsync.
                _isAppSdkInstalled = installed;
                SetWorking(false);

                if (installed)
                {
                    SetProgress(string.Empty);
                    SetNextButtonEnabled(true);
                    // On success Next is enabled and control goes to AutoAdvanceAsync; the return
                    // skips the failure UI below, and finally still clears the guard.
                    await AutoAdvanceAsync(900);
                    return;
                }

                // Failure path: the item row already shows the red cross and message, and this
                // adds guidance plus the Retry button.
                SetStatusDetail(
                    "Windows App SDK 1.8 could not be installed automatically. You can retry, or install it manually and click Next.",
                    true);
                retryButton.Visible = true;
            }
            catch (Exception ex)
            {
                // Any exception from the check or install ends here; the bar is hidden, the
                // message is shown and Retry is offered, and _isAppSdkInstalled is left unchanged.
                InstallerLogger.Error("PrerequisitesPage.RunAsync failed", ex);
                SetWorking(false);
                SetStatusDetail($"Unexpected error: {ex.Message}", true);
                retryButton.Visible = true;
            }
            finally
            {
                // Cleared in finally so Retry can start a new run after success, failure or an
                // exception.
                _isWorking = false;
            }
        }

        // ------------------------------------------------------------------ //
        // Checklist row helpers
        // ------------------------------------------------------------------ //

        private static Label BuildSymbolLabel()
        {
            // New symbol labels start as the grey pending dot until SetItemState changes them.
            return new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI Symbol", 13F),
                Text = SymbolPending,
                ForeColor = ColorPending,
                Margin = new Padding(0, 1, 10, 0),
                Width = 22,
            };
        }

        private static Label BuildItemLabel(string text)
        {
            return new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 10F),
                Text = text,
                ForeColor = SystemColors.ControlText,
                Margin = new Padding(0),
            };
        }

        /// <summary>
        /// Two-column row: the symbol column sizes to its glyph and the text column takes the rest
        /// of the width.
        /// </summary>
        private static TableLayoutPanel BuildItemRow(Label symbol, Label text)
        {
            var row = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 6, 0, 0),
                Padding = new Padding(0),
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            row.Controls.Add(symbol, 0, 0);
            row.Controls.Add(text, 1, 0);
            return row;
        }

        private void SetItemState(Label symbol, Label text, ItemState state, string labelText)
        {
            // Each setter re-invokes itself on the UI thread when called from another thread, and
            // Invoke waits for the update to finish.
            if (InvokeRequired)
            {
                Invoke(() => SetItemState(symbol, text, state, labelText));
                return;
            }

            // For example, Fail gives a red cross and red text, while Ok gives a green tick with
            // the normal control text colour.
            symbol.Text = state switch
            {
                ItemState.Ok => SymbolOk,
                ItemState.Fail => SymbolFail,
                _ => SymbolPending,
            };

            symbol.ForeColor = state switch
            {
                ItemState.Ok => ColorOk,
                ItemState.Fail => ColorFail,
                _ => ColorPending,
            };

            text.Text = labelText;
            text.ForeColor = state == ItemState.Fail ? ColorFail : SystemColors.ControlText;
        }

        private void SetWorking(bool working)
        {
            if (InvokeRequired)
            {
                Invoke(() => SetWorking(working));
                return;
            }

            progressBar.Visible = working;
        }

        private void SetProgress(string message)
        {
            if (InvokeRequired)
            {
                Invoke(() => SetProgress(message));
                return;
            }

            progressLabel.Text = message;
            // An empty message hides the label, which is how the success path clears
            // "Installing..." text.
            progressLabel.Visible = !string.IsNullOrEmpty(message);
        }

        private void SetStatusDetail(string message, bool visible)
        {
            if (InvokeRequired)
            {
                Invoke(() => SetStatusDetail(message, visible));
                return;
            }

            statusDetailLabel.Text = message;
            // Text and visibility are separate, so RunAsync can clear and hide the detail in one
            // call at the start of each run.
            statusDetailLabel.Visible = visible;
        }

        private void HandleRestartRequired(string component)
        {
            // Only informs the user; no restart is started, and the install result stays as
            // reported.
            MessageBox.Show(
                this,
                $"The {component} installation succeeded but a system restart is required. " +
                "Please restart your computer before continuing.",
                "Restart required",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }
}
