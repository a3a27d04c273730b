/*
 * A resizable Windows Forms wizard that shows one page at a time in a content panel and moves
 * through the page list with Back, Next and Cancel. The constructor picks the page list from the
 * launch mode and from whether an installation already exists, and the first page is shown once
 * the form is visible. Next asks the current page's OnNextAsync whether to advance, and the form
 * closes when the last page accepts. Pages can drive the form through public helpers that advance,
 * toggle buttons, swap in repair or uninstall flows or grow the window; most of these move
 * themselves onto the UI thread when called from elsewhere. All navigation shares the pages list
 * and currentIndex.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using SyreTo.Installer.Core;
using SyreTo.Installer.Helpers;
using SyreTo.Installer.Pages;
using System.Collections.Generic;
using System.Drawing;

namespace SyreTo.Installer
{
    public partial class WizardForm : Form
    {
        /// <summary>
        /// The ordered pages of the active flow; the SwitchTo helpers replace its contents
        /// entirely, so earlier pages cannot be reached with Back afterwards.
        /// </summary>
        private readonly List<IWizardPage> pages;
        /// <summary>
        /// Index into pages of the page on screen; only ShowPageAsync and the flow switches change
        /// it.
        /// </summary>
        private int currentIndex;

        /// <summary>
        /// Parameterless construction runs the normal launch flow.
        /// </summary>
        public WizardForm() : this(LaunchMode.Normal)
        {
        }

        // Primary constructor supporting maintenance/repair modes
        public WizardForm(LaunchMode launchMode)
        {
            // Must run first so the controls exist and Text already holds the title before the
            // admin prefix is added.
            InitializeComponent();

            // Try to indicate admin mode in window title when running elevated
            try
            {
                // Any failure while checking elevation is ignored and the title just stays
                // unprefixed.
                using (var id = WindowsIdentity.GetCurrent())
                {
                    var pr = new WindowsPrincipal(id);
                    if (pr.IsInRole(WindowsBuiltInRole.Administrator))
                    {
                        try { this.Text = "Admin: " + this.Text; } catch { }
                    }
                }
            }
            catch { }
            // Detect existing installation
            bool existing = new InstallerManager().IsExistingInstallation();

            // IsExistingInstallation runs in every mode but only decides between the last two
            // branches: Maintenance gives one page, Repair two, a normal launch over an existing
            // install one, and a fresh install five.
            pages = new List<IWizardPage>();
            if (launchMode == LaunchMode.Maintenance)
            {
                // Maintenance launch — show the maintenance page only
                pages.Add(new MaintenancePage());
            }
            else if (launchMode == LaunchMode.Repair)
            {
                // Repair launch — show the repair flow
                pages.Add(new InstallOperationPage(InstallOperationPage.Mode.Repair));
                pages.Add(new OptionsPage());
            }
            else if (existing)
            {
                // Normal launch but existing install detected — show the existing installation page
                pages.Add(new ExistingInstallationPage());
            }
            else
            {
                // Fresh install: five pages, so the step label runs from "Step 1 of 5" to "Step 5
                // of 5".
                pages.Add(new WelcomePage());
                pages.Add(new PrerequisitesPage());
                pages.Add(new StorageLocationPage());
                pages.Add(new InstallOperationPage(InstallOperationPage.Mode.Install));
                pages.Add(new OptionsPage());
            }

            currentIndex = 0;
            // Show first page after the form is loaded to ensure Invoke works reliably
            this.Shown += async (sender, e) =>
            {
                // Showing the first page from Shown rather than the constructor means the window
                // handle exists, so Invoke calls made by a page during OnEnterAsync work.
                await ShowPageAsync(0);
                RefreshNavigationButtons();

                // Check for installer updates in background
                if (InstallerUpdateHelper.IsShaFilePresent())
                {
                    // Not awaited; CheckForUpdatesAsync catches and logs its own failures.
                    _ = CheckForUpdatesAsync();
                }
            };
        }

        /// <summary>
        /// Any failure while loading the logo leaves the strip empty but still positions the
        /// buttons.
        /// </summary>
        private void WizardForm_Load(object sender, EventArgs e)
        {
            // Load installer logo from embedded resource; prefer logo_text (text+icon) for the dedicated strip.
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var names = asm.GetManifestResourceNames();

                // Array.Find returns the first resource name containing the text, or null, which
                // triggers the fallback lookup.
                string match = Array.Find(names, n => n.Contains("logo_text.png"));
                if (match == null)
                    match = Array.Find(names, n => n.Contains("logo6.png")); // fallback logo

                var resourceName = match;
                if (resourceName != null)
                {
                    using (var stream = asm.GetManifestResourceStream(resourceName))
                    {
                        if (stream != null)
                        {
                            logoStripBox.Image = System.Drawing.Image.FromStream(stream);
                        }
                    }
                }
            }
            catch { }

            PositionButtonPanel();
            // Keeps the button panel pinned to the bottom-right corner whenever the window is
            // resized.
            Resize += (s, _) => PositionButtonPanel();
        }

        /// <summary>
        /// PerformLayout first so PreferredSize reflects the buttons currently visible. With all
        /// three shown the width is 80+6+80+6+104 = 276 and the height 27, so at the initial
        /// 784×441 client size left = 784−276−12 = 496 and top = 441−27−12 = 402.
        /// </summary>
        private void PositionButtonPanel()
        {
            flowLayoutPanelButtons.PerformLayout();
            var margin = 12;
            int left = this.ClientSize.Width
                     - flowLayoutPanelButtons.PreferredSize.Width
                     - margin;
            int top = this.ClientSize.Height
                    - flowLayoutPanelButtons.PreferredSize.Height
                    - margin;
            flowLayoutPanelButtons.Location = new System.Drawing.Point(left, top);
        }

        private void LinkLabelLog_Click(object sender, EventArgs e)
        {
            try
            {
                // The file is opened with its shell association; a missing file shows its expected
                // path instead.
                var logPath = Core.InstallerLogger.LogFilePath;
                if (File.Exists(logPath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(logPath) { UseShellExecute = true });
                }
                else
                {
                    MessageBox.Show(this, $"Log file not found at:\n{logPath}", "Log file", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not open log file: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void LinkLabelContact_Click(object sender, EventArgs e)
        {
            try
            {
                // Fails, and shows a warning, when no mail handler is registered.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:support@product-help.example?subject=Install_Issue") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not open email client: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ButtonCopyEmail_Click(object sender, EventArgs e)
        {
            try
            {
                Clipboard.SetText("support@product-help.example");
                buttonCopyEmail.Text = "✔ copied";
                // The delay continuation runs on a pool thread, so the 1.5 s reset of the button
                // text goes through Invoke; errors such as a closed form are ignored.
                Task.Delay(1500).ContinueWith(_ =>
                {
                    try { Invoke(new System.Action(() => buttonCopyEmail.Text = "📋 copy")); } catch { }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not copy to clipboard: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private async Task ShowPageAsync(int index)
        {
            // Out-of-range indices are ignored silently, leaving the current page on screen.
            if (index < 0 || index >= pages.Count) return;

            // Clear detaches the previous page's control without disposing it, so returning with
            // Back reuses the same page object and control.
            contentPanel.Controls.Clear();
            var page = pages[index];
            var ctrl = page.Control;
            ctrl.Dock = DockStyle.Fill;
            contentPanel.Controls.Add(ctrl);

            currentIndex = index;
            // Shown 1-based: index 2 of five pages reads "Step 3 of 5".
            labelStep.Text = $"Step {index + 1} of {pages.Count}";

            // Buttons are refreshed only after OnEnterAsync, so a page can change its ButtonConfig
            // while entering.
            await page.OnEnterAsync();
            RefreshNavigationButtons();
        }

        private async void ButtonBack_Click(object sender, EventArgs e)
        {
            // Back calls no page callback; the earlier page is simply re-entered through
            // OnEnterAsync.
            int target = currentIndex - 1;
            if (target < 0) return;
            await ShowPageAsync(target);
        }

        private async void ButtonNext_Click(object sender, EventArgs e)
        {
            var page = pages[currentIndex];
            // Disabled during the await so a second click cannot start another OnNextAsync on the
            // same page.
            buttonNext.Enabled = false;
            bool proceed = false;
            try
            {
                proceed = await page.OnNextAsync();
            }
            catch (Exception ex)
            {
                // A throwing page counts as refusing to advance, so the wizard stays put.
                Core.InstallerLogger.Error("Page OnNextAsync failed", ex);
                proceed = false;
            }
            finally
            {
                buttonNext.Enabled = true;
            }

            if (!proceed) return;

            int target = currentIndex + 1;
            // Past the last page the form closes: with five pages, index 4 gives target 5 and
            // Close.
            if (target >= pages.Count)
            {
                // Last page completed
                Core.InstallerLogger.Info("Installer finished by user.");
                Close();
                return;
            }
            await ShowPageAsync(target);
        }

        private async Task CheckForUpdatesAsync()
        {
            try
            {
                var mgr = new InstallerManager();
                var defaultPath = mgr.GetDefaultInstallPath();
                // ConfigureAwait(false) resumes off the UI thread, so the rest of this method only
                // logs and touches no controls.
                var updated = await mgr.CheckUpdate(defaultPath, true).ConfigureAwait(false);
                if (updated.Count > 0)
                {
                    string names = string.Join(", ", updated.ConvertAll(p => p.Name));
                    Core.InstallerLogger.Info($"Auto-updated installer component(s): {names}.");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, without the exception object.
                Core.InstallerLogger.Error("Update check failed: " + ex.Message, null);
            }
        }

        private void RefreshNavigationButtons()
        {
            try
            {
                int total = pages.Count;
                // Math.Max keeps the label at "Step 1" or higher.
                int idx = Math.Max(1, currentIndex + 1);
                labelStep.Text = $"Step {idx} of {total}";

                // Determine button visibility & text from page implementation
                var page = pages[currentIndex];
                // Without a page-supplied config, the default depends on whether this is past the
                // first page and whether it is the last one, where Next reads "Finish" instead of
                // "Next".
                var cfg = page.ButtonConfig ?? new PageButtonConfig(currentIndex > 0, true, true, currentIndex == pages.Count - 1 ? "Finish" : "Next");
                // Visible and Enabled are set together, so a hidden button is also disabled.
                buttonBack.Visible = cfg.ShowBack;
                buttonBack.Enabled = cfg.ShowBack;
                buttonNext.Visible = cfg.ShowNext;
                buttonNext.Enabled = cfg.ShowNext;
                buttonNext.Text = cfg.NextText;
                buttonCancel.Visible = cfg.ShowCancel;
                buttonCancel.Enabled = cfg.ShowCancel;

                // Position navigation panel let FlowLayoutPanel autosize
                PositionButtonPanel();
            }
            catch { }
        }

        // Allows pages to request programmatic advance to the next page (used by maintenance/repair pages)
        public async Task TriggerNextAsync()
        {
            try
            {
                // Off the UI thread, the method posts itself to the UI thread and waits on a
                // TaskCompletionSource that mirrors that run's fault, cancellation or completion.
                if (this.InvokeRequired)
                {
                    // Run on the UI thread and wait for the result.
                    var tcs = new TaskCompletionSource<bool>();
                    this.BeginInvoke(new System.Action(() =>
                    {
                        TriggerNextAsync().ContinueWith(task =>
                        {
                            if (task.IsFaulted)
                            {
                                IEnumerable<Exception> inner = task.Exception?.InnerExceptions;
                                // Falls back to a generic exception if the faulted task carries
                                // none.
                                tcs.TrySetException(inner ?? new[] { new InvalidOperationException("TriggerNextAsync failed.") });
                                return;
                            }
                            if (task.IsCanceled)
                            {
                                tcs.TrySetCanceled();
                                return;
                            }
                            tcs.TrySetResult(true);
                        }, TaskScheduler.Default);
                    }));
                    // The caller resumes on a pool thread, not the UI thread.
                    await tcs.Task.ConfigureAwait(false);
                    return;
                }

                // On the UI thread this repeats ButtonNext_Click: ask the page, advance or close
                // after the last page.
                var page = pages[currentIndex];
                buttonNext.Enabled = false;
                bool proceed = false;
                try { proceed = await page.OnNextAsync(); } catch (Exception ex) { Core.InstallerLogger.Error("TriggerNextAsync: OnNextAsync failed", ex); proceed = false; }
                finally { buttonNext.Enabled = true; }
                if (!proceed) return;
                int target = currentIndex + 1;
                if (target >= pages.Count)
                {
                    Core.InstallerLogger.Info("Installer finished via auto-advance.");
                    Close();
                    return;
                }
                await ShowPageAsync(target);
            }
            catch (Exception ex)
            {
                // Failures, including ones relayed from the UI-thread run, are logged here, so the
                // returned task does not fault.
                Core.InstallerLogger.Error("TriggerNextAsync failed", ex);
            }
        }

        // Public helper to enable/disable the Next button (thread-safe)
        public void SetNextButtonEnabled(bool enabled)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    // Invoke blocks until the UI thread applies the change; any exception, for
                    // example from a disposed form, is ignored.
                    this.Invoke(new System.Action(() => buttonNext.Enabled = enabled));
                }
                else
                {
                    buttonNext.Enabled = enabled;
                }
            }
            catch { }
        }

        // Public helper to switch UI into repair flow
        public async Task SwitchToRepairFlow()
        {
            // Must be called on the UI thread: there is no InvokeRequired check before controls
            // are touched. The step label becomes "Step 1 of 2".
            pages.Clear();
            pages.Add(new InstallOperationPage(InstallOperationPage.Mode.Repair));
            pages.Add(new OptionsPage());
            currentIndex = 0;
            await ShowPageAsync(0);
        }

        // Public helper to switch UI into uninstall flow
        public async Task SwitchToUninstallFlow()
        {
            // A single-page flow: Next there gives target 1 ≥ 1, which closes the form.
            pages.Clear();
            pages.Add(new UninstallPage());
            currentIndex = 0;
            await ShowPageAsync(0);
        }

        // Expand the content panel area by increasing the window height if necessary.
        public void EnsureMinimumClientHeight(int clientHeight)
        {
            // BeginInvoke returns at once, so an off-thread caller continues before the resize
            // happens.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new System.Action(() => EnsureMinimumClientHeight(clientHeight)));
                return;
            }

            // Only grows the window, never shrinks it: client height 441 and a request of 520 add
            // 79 to Height.
            if (this.ClientSize.Height < clientHeight)
            {
                int deltaClient = clientHeight - this.ClientSize.Height;
                // Increase form height to make content panel taller when possible.
                this.Height += deltaClient;
                PositionButtonPanel();
            }
        }

        // Enable/disable Back button (thread-safe)
        public void SetBackButtonEnabled(bool enabled)
        {
            try
            {
                // Invoke blocks until applied; any exception is ignored as in
                // SetNextButtonEnabled.
                if (this.InvokeRequired)
                {
                    this.Invoke(new System.Action(() =>
                    {
                        buttonBack.Enabled = enabled;
                    }));
                }
                else
                {
                    buttonBack.Enabled = enabled;
                }
            }
            catch { }
        }

        private System.ComponentModel.IContainer components = null;
        private Label labelStep;
        private Panel contentPanel;
        private Button buttonBack;
        private Button buttonNext;
        private Button buttonCancel;
        private LinkLabel linkLabelLog;
        private LinkLabel linkLabelContact;
        private Label labelContactEmail;
        private Button buttonCopyEmail;
        private FlowLayoutPanel footerLinksPanel;
        private FlowLayoutPanel flowLayoutPanelButtons;
        private PictureBox logoStripBox;
        private Panel logoStripPanel;

        protected override void Dispose(bool disposing)
        {
            // Disposes the component container only when managed disposal is requested and it was
            // created.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out for a 784×441 client area: step label at the top, logo strip at y=28 (52 high),
        /// content panel from y=88 to 396 and footer links at y=410; anchors stretch the content
        /// panel with the window. Cancel closes the form directly without asking the page. The
        /// window icon is taken from the running executable.
        /// </summary>
        private void InitializeComponent()
        {
            labelStep = new Label();
            logoStripPanel = new Panel();
            logoStripBox = new PictureBox();
            contentPanel = new Panel();
            flowLayoutPanelButtons = new FlowLayoutPanel();
            buttonBack = new Button();
            buttonNext = new Button();
            buttonCancel = new Button();
            linkLabelLog = new LinkLabel();
            linkLabelContact = new LinkLabel();
            labelContactEmail = new Label();
            buttonCopyEmail = new Button();
            footerLinksPanel = new FlowLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)logoStripBox).BeginInit();
            SuspendLayout();
            // 
            // labelStep
            // 
            labelStep.AutoSize = true;
            labelStep.Location = new Point(12, 9);
            labelStep.Name = "labelStep";
            labelStep.TabIndex = 0;
            labelStep.Text = "Step 0 of 0";
            // 
            // logoStripPanel
            // 
            logoStripPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            logoStripPanel.Location = new Point(0, 28);
            logoStripPanel.Height = 52;
            logoStripPanel.Width = 784;
            logoStripPanel.BackColor = Color.FromArgb(245, 245, 245);
            logoStripPanel.Controls.Add(logoStripBox);
            // 
            // logoStripBox
            // 
            logoStripBox.SizeMode = PictureBoxSizeMode.Zoom;
            logoStripBox.Size = new Size(180, 44);
            logoStripBox.Location = new Point(12, 4);
            logoStripBox.BackColor = Color.Transparent;
            ((System.ComponentModel.ISupportInitialize)logoStripBox).EndInit();
            // 
            // contentPanel
            // 
            contentPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            contentPanel.Location = new Point(12, 88);
            contentPanel.Name = "contentPanel";
            contentPanel.Size = new Size(760, 308);
            contentPanel.TabIndex = 1;
            // 
            // buttonBack
            // 
            buttonBack.Name = "buttonBack";
            buttonBack.Size = new Size(80, 27);
            buttonBack.TabIndex = 2;
            buttonBack.Text = "Back";
            buttonBack.UseVisualStyleBackColor = true;
            buttonBack.Margin = new Padding(0, 0, 6, 0);
            buttonBack.Click += ButtonBack_Click;
            // 
            // buttonNext
            // 
            buttonNext.Name = "buttonNext";
            buttonNext.Size = new Size(80, 27);
            buttonNext.TabIndex = 3;
            buttonNext.Text = "Next";
            buttonNext.UseVisualStyleBackColor = true;
            buttonNext.Margin = new Padding(0, 0, 6, 0);
            buttonNext.Click += ButtonNext_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(104, 27);
            buttonCancel.TabIndex = 4;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Margin = new Padding(0, 0, 0, 0);
            buttonCancel.Click += (s, e) => Close();
            // 
            // flowLayoutPanelButtons
            // 
            flowLayoutPanelButtons.AutoSize = true;
            flowLayoutPanelButtons.FlowDirection = FlowDirection.LeftToRight;
            flowLayoutPanelButtons.WrapContents = false;
            flowLayoutPanelButtons.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            flowLayoutPanelButtons.Padding = new Padding(0);
            flowLayoutPanelButtons.Controls.Add(buttonBack);
            flowLayoutPanelButtons.Controls.Add(buttonNext);
            flowLayoutPanelButtons.Controls.Add(buttonCancel);
            // 
            // linkLabelLog
            // 
            linkLabelLog.AutoSize = true;
            linkLabelLog.Text = "View log file";
            linkLabelLog.Margin = new Padding(0, 3, 12, 0);
            linkLabelLog.Click += LinkLabelLog_Click;
            // 
            // linkLabelContact
            // 
            linkLabelContact.AutoSize = true;
            linkLabelContact.Text = "Contact support";
            linkLabelContact.Margin = new Padding(0, 3, 4, 0);
            linkLabelContact.Click += LinkLabelContact_Click;
            // 
            // labelContactEmail
            // 
            labelContactEmail.AutoSize = true;
            labelContactEmail.Text = "(support@product-help.example)";
            labelContactEmail.ForeColor = SystemColors.GrayText;
            labelContactEmail.Font = new Font(Font.FontFamily, Font.Size - 1f);
            labelContactEmail.Margin = new Padding(0, 4, 4, 0);
            // 
            // buttonCopyEmail
            // 
            buttonCopyEmail.AutoSize = true;
            buttonCopyEmail.Text = "📋 copy";
            buttonCopyEmail.FlatStyle = FlatStyle.Flat;
            buttonCopyEmail.FlatAppearance.BorderSize = 0;
            buttonCopyEmail.FlatAppearance.MouseOverBackColor = Color.Transparent;
            buttonCopyEmail.FlatAppearance.MouseDownBackColor = Color.Transparent;
            buttonCopyEmail.BackColor = Color.Transparent;
            buttonCopyEmail.ForeColor = Color.FromArgb(0, 102, 204);
            buttonCopyEmail.Font = new Font(Font.FontFamily, Font.Size - 1f);
            buttonCopyEmail.Cursor = Cursors.Hand;
            buttonCopyEmail.Padding = new Padding(0);
            buttonCopyEmail.Margin = new Padding(0, 3, 0, 0);
            buttonCopyEmail.UseVisualStyleBackColor = false;
            buttonCopyEmail.TabStop = false;
            buttonCopyEmail.Click += ButtonCopyEmail_Click;
            // 
            // footerLinksPanel
            // 
            footerLinksPanel.AutoSize = true;
            footerLinksPanel.FlowDirection = FlowDirection.LeftToRight;
            footerLinksPanel.WrapContents = false;
            footerLinksPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            footerLinksPanel.Location = new Point(12, 410);
            footerLinksPanel.Controls.Add(linkLabelLog);
            footerLinksPanel.Controls.Add(linkLabelContact);
            footerLinksPanel.Controls.Add(labelContactEmail);
            footerLinksPanel.Controls.Add(buttonCopyEmail);
            // 
            // WizardForm
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(784, 441);
            MinimumSize = new Size(640, 480);
            FormBorderStyle = FormBorderStyle.Sizable;
            SizeGripStyle = SizeGripStyle.Show;
            Controls.Add(footerLinksPanel);
            Controls.Add(flowLayoutPanelButtons);
            Controls.Add(contentPanel);
            Controls.Add(logoStripPanel);
            Controls.Add(labelStep);
            Name = "WizardForm";
            Text = "SyreTo Installer";
            Load += WizardForm_Load;
            ResumeLayout(false);
            PerformLayout();
            // restore icons (removed from designer, set manually)
            ShowIcon = true;
            ShowInTaskbar = true;
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
        }
    }
}
