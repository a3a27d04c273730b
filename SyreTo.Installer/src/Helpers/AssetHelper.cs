using System;
using System.IO;

namespace SyreTo.Installer.Helpers
{
    /// <summary>
    /// Shared asset-path resolution for installer pages. Banner/branding images are
    /// stored under _assets/images (or Assets/Images) in the installer output
    /// folder, not directly beside the executable.
    /// </summary>
    public static class AssetHelper
    {
        /// <summary>
        /// Returns the absolute path of the first existing asset matching any of
        /// <paramref name="names"/> under any of the known asset folders, or
        /// null if none of them exists.
        /// </summary>
        public static string? FindAsset(params string[] names)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Tried in this order; on file systems that ignore case the two _assets paths point to
            // the same folder.
            string[] roots = new[]
            {
                Path.Combine("_assets", "images"),
                Path.Combine("_assets", "Images"),
                Path.Combine("Assets"),
                Path.Combine("Assets", "Images")
            };

            // Names are checked first in the outer loop, so an earlier name in any folder wins
            // over a later name anywhere.
            foreach (var name in names)
            {
                foreach (var root in roots)
                {
                    // Bad characters in a name can make Path.Combine throw; that candidate is
                    // skipped and the search goes on.
                    try
                    {
                        var candidate = Path.Combine(baseDir, root, name);
                        if (File.Exists(candidate))
                            return candidate;
                    }
                    catch { }
                }
            }

            return null;
        }
    }
}
