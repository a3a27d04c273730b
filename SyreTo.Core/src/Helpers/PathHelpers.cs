namespace SyreTo.Core.Helpers;

/// <summary>
/// Splits a folder path into the volume part (its root, e.g. "D:\" or "/") stored as
/// StorageVolume.VolumeName, and the rest stored as StorageDirectory.DirectoryName.
/// </summary>
public static class DirectoryHelper
{
    public static string GetVolumeName(string path) => Path.GetPathRoot(path) ?? string.Empty;
}

public static class DriveHelp
{
    /// <summary>The path without its root: "D:\Photos\2024" gives "Photos\2024".</summary>
    public static string GetRelative(string path)
    {
        var root = Path.GetPathRoot(path) ?? string.Empty;
        return path.Length > root.Length ? path[root.Length..] : path;
    }
}
