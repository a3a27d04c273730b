using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyreTo.Installer.Pages
{
    /// <summary>
    /// One step of the installer wizard hosted by WizardForm.
    /// </summary>
    public interface IWizardPage
    {
        UserControl Control { get; }

        /// <summary>The shell buttons for this page; null takes WizardForm's defaults.</summary>
        PageButtonConfig? ButtonConfig { get; }

        Task OnEnterAsync();

        /// <summary>True lets the wizard move to the next page.</summary>
        Task<bool> OnNextAsync();
    }
}
