namespace SyreTo.Installer.Pages
{
    /// <summary>
    /// Shown on a normal start when SyreTo is already installed: repair or uninstall it.
    /// </summary>
    public sealed class ExistingInstallationPage : MaintenancePage
    {
        public ExistingInstallationPage()
            : base("SyreTo is already installed", "SyreTo is already installed on this computer. Choose what you want to do.")
        {
        }
    }
}
