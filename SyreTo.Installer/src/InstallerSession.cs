/*
 * Holds shared installer settings: advanced-mode flag (off) and gallery root path.
 */
namespace SyreTo.Installer
{
    internal static class InstallerSession
    {
        public static bool AdvancedMode { get; set; } = false;
        public static string GalleryRootPath { get; set; } = @"C:\SyreTo";
    }
}
