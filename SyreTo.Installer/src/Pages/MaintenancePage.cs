using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using SyreTo.Installer.Core;

namespace SyreTo.Installer.Pages
{
    /// <summary>
    /// Maintenance choice for an installed SyreTo: repair the program files or uninstall.
    /// Next switches the wizard to the chosen flow.
    /// </summary>
    public class MaintenancePage : WizardPageBase, IWizardPage
    {
        private readonly RadioButton repairOption;
        private readonly RadioButton uninstallOption;

        public MaintenancePage()
            : this("Modify SyreTo", "Choose how you want to change the installed copy of SyreTo.")
        {
        }

        protected MaintenancePage(string title, string description)
        {
            Dock = DockStyle.Fill;
            Padding = new Padding(12);

            var titleLabel = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                Text = title,
                Margin = new Padding(0, 0, 0, 4),
            };
            var descriptionLabel = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(700, 0),
                Text = description,
                Margin = new Padding(0, 0, 0, 16),
            };
            repairOption = new RadioButton
            {
                AutoSize = true,
                Checked = true,
                Text = "Repair — reinstall the program files from the latest build",
            };
            uninstallOption = new RadioButton
            {
                AutoSize = true,
                Text = "Uninstall — remove SyreTo (your photos and settings stay)",
            };

            var panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Dock = DockStyle.Fill,
            };
            panel.Controls.Add(titleLabel);
            panel.Controls.Add(descriptionLabel);
            panel.Controls.Add(repairOption);
            panel.Controls.Add(uninstallOption);
            Controls.Add(panel);
        }

        public UserControl Control => this;

        public PageButtonConfig? ButtonConfig => new(ShowBack: false, ShowNext: true, ShowCancel: true, NextText: "Next");

        public Task OnEnterAsync()
        {
            InstallerLogger.Info($"Entered {GetType().Name}.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Replaces the wizard's pages with the chosen flow and returns false, because the new
        /// flow's first page is already showing.
        /// </summary>
        public async Task<bool> OnNextAsync()
        {
            InstallerLogger.Info($"{GetType().Name}: {(repairOption.Checked ? "repair" : "uninstall")} chosen.");
            if (repairOption.Checked)
                await SwitchToRepairFlowAsync();
            else
                await SwitchToUninstallFlowAsync();
            return false;
        }
    }
}
