/*
 * Runs a per-user Start Menu shortcut round trip. It makes a folder under local application data,
 * writes a text placeholder as the target executable, and creates a shortcut to it. It then waits
 * for Enter so the shortcut can be inspected. After that it deletes the shortcut and removes any
 * per-user mail client registration under the same key name.
 */
using System;
using System.IO;

namespace SyreTo.Installer.Core;

public static class SampleStartMenuUsage
{
    public static void RunSample()
    {
        string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                     "Programs",
                                     "SyreTo");
        // CreateDirectory does nothing when the folder already exists, so repeated runs do not
        // fail here.
        Directory.CreateDirectory(target);

        // Create a dummy exe for sample (replace with your actual exe)
        string fakeExe = Path.Combine(target, "LiveGallery.exe");
        File.WriteAllText(fakeExe, "This is a fake exe placeholder for sample usage.");

        // Create per-user shortcut
        StartMenuRegistrar.CreateShortcut(
            shortcutName: "SyreTo",
            targetExe: fakeExe,
            arguments: string.Empty,
            workingDirectory: target,
            iconLocation: fakeExe,
            isAllUsers: false);

        Console.WriteLine("Created shortcut. Press Enter to delete it...");
        Console.ReadLine();

        // Cleanup sample
        bool deleted = StartMenuRegistrar.DeleteShortcut("SyreTo", isAllUsers: false);
        Console.WriteLine($"Deleted per-user shortcut: {deleted}");

        // Remove any mail client registration
        StartMenuRegistrar.RemoveClientsRegistration(clientKind: "Mail", clientKeyName: "SyreTo", isAllUsers: false);
        Console.WriteLine("Removed clients registration (HKCU) if present.");
    }
}
