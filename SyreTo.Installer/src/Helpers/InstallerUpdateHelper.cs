/*
 * Decides whether this is a first install by checking for a checksum file under Program Files. It
 * also compares the file versions of the running installer and an installed copy, and returns the
 * installed path only when that copy is strictly newer.
 */
using System.Diagnostics;
using System.IO;

namespace SyreTo.Installer.Helpers;

public static class InstallerUpdateHelper
{
    public static string GetShaFilePath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "SyreTo", "Installer", "installer-bundle.zip.sha256");

    public static bool IsShaFilePresent() => File.Exists(GetShaFilePath());

    /// <summary>
    /// Re-checks the disk on every read; it is true whenever the checksum file is absent.
    /// </summary>
    public static bool InitialInstall => !IsShaFilePresent();

    public static string? GetNewerInstalledInstallerPath(string runningExePath, string installedExePath)
    {
        if (string.IsNullOrWhiteSpace(installedExePath) || !File.Exists(installedExePath))
            return null;

        // Paths are normalized to full form, trailing separators are removed, and case is ignored,
        // so the same file reached through different spellings returns null instead of being
        // compared with itself.
        var running = Path.GetFullPath(runningExePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var installed = Path.GetFullPath(installedExePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(running, installed, StringComparison.OrdinalIgnoreCase))
            return null;

        var runningInfo = FileVersionInfo.GetVersionInfo(runningExePath);
        var installedInfo = FileVersionInfo.GetVersionInfo(installedExePath);

        var runningVersion = ParseVersion(runningInfo.FileVersion);
        var installedVersion = ParseVersion(installedInfo.FileVersion);

        // A strictly greater version is required, so equal versions return null.
        return installedVersion > runningVersion ? installedExePath : null;
    }

    private static Version ParseVersion(string? raw)
    {
        return !string.IsNullOrWhiteSpace(raw) && Version.TryParse(raw, out var parsed)
            ? parsed
            : new Version(0, 0, 0, 0);
    }
}
