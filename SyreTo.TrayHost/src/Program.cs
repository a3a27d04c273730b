using System;
using System.IO;
using System.Windows.Forms;
using SyreTo.Core.Ipc;
using SyreTo.Core.Logging;

namespace SyreTo.TrayHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            LiveGalleryLogger.Initialize(new LiveGalleryLoggerConfiguration
            {
                LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyreTo", "Logs"),
                SessionTimestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss")
            });

            Application.EnableVisualStyles();
            var ipcClient = new IpcClient("SyreTo.Worker", LiveGalleryLogger.Instance!);
            // The context subscribes to Connected before the first connect attempt can raise it.
            // The client is not disposed after Run: its loops continue on this thread's message
            // loop, which has ended by then, so a blocking Dispose would never return. Process
            // exit closes the pipe.
            var context = new TrayHostApplicationContext(ipcClient);
            ipcClient.Start();
            Application.Run(context);
        }
    }
}
