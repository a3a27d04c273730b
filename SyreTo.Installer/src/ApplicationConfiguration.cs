#if NETFRAMEWORK
using System.Windows.Forms;

namespace SyreTo.Installer
{
    /// <summary>
    /// The Windows Forms start-up settings that newer SDKs generate; .NET Framework has no
    /// generator, so they are written out here.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
#endif
