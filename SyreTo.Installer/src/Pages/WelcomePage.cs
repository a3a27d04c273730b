/*
 * Shows the first wizard page: a title, a short description and an advanced-mode checkbox, and it
 * never blocks moving on. The checkbox starts from the shared InstallerSession.AdvancedMode flag
 * and writes straight back to it, so later code reads the choice there without this page passing
 * it along, and each change is logged. OnNextAsync always returns true, and ButtonConfig returns
 * null so the shell's default buttons apply.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using SyreTo.Installer.Core;

namespace SyreTo.Installer.Pages
{
    /// <summary>
    /// Initial welcome page with installer branding and introduction.
    /// </summary>
    public sealed class WelcomePage : UserControl, IWizardPage
    {
        private readonly Label titleLabel;
        private readonly Label descriptionLabel;
        private readonly CheckBox advancedModeCheckBox;

        public WelcomePage()
        {
            this.Dock = DockStyle.Fill;
            this.Padding = new Padding(12);

            titleLabel = new Label
            {
                AutoSize = true,
                Font = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Bold),
                Text = "Welcome to SyreTo"
            };
            descriptionLabel = new Label
            {
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(800, 0),
                Text = "This wizard will guide you through installing SyreTo and configuring automatic updates for testers."
            };

            advancedModeCheckBox = new CheckBox
            {
                AutoSize = true,
                Text = "Advanced mode — show installer console windows",
                Font = new System.Drawing.Font("Segoe UI", 9),
                ForeColor = System.Drawing.SystemColors.GrayText,
                Margin = new Padding(0, 12, 0, 0)
            };
            // The box is set before the handler is attached, so loading the stored value neither
            // rewrites it nor logs a change.
            advancedModeCheckBox.Checked = InstallerSession.AdvancedMode;
            advancedModeCheckBox.CheckedChanged += (sender, e) =>
            {
                InstallerSession.AdvancedMode = advancedModeCheckBox.Checked;
                InstallerLogger.Info($"Advanced mode set to: {InstallerSession.AdvancedMode}");
            };

            // No row styles are added, so the three rows (one per control) keep the table's
            // default sizing.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            layout.Controls.Add(titleLabel, 0, 0);
            layout.Controls.Add(descriptionLabel, 0, 1);
            layout.Controls.Add(advancedModeCheckBox, 0, 2);

            Controls.Add(layout);
        }

        public UserControl Control => this;

        /// <summary>No own configuration: the shell's default buttons apply.</summary>
        public PageButtonConfig? ButtonConfig => null;

        /// <summary>
        /// Only logs on entry; the page holds no state that needs refreshing when it is shown
        /// again.
        /// </summary>
        public Task OnEnterAsync()
        {
            InstallerLogger.Info("Entered WelcomePage.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// There is nothing to check on this page, so the wizard may always move past it.
        /// </summary>
        public Task<bool> OnNextAsync() => Task.FromResult(true);
    }
}
