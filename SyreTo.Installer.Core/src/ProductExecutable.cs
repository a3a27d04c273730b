/*
 * Holds the settings for one packaged executable as settable properties; only the constructor
 * derives any values.
 */
using System.Collections.Generic;

namespace SyreTo.Installer.Core;

public class ProductExecutable
{
    public string Name { get; set; }
    public string Bundle { get; set; }
    public string Sha { get; set; }
    public string Version { get; set; }
    public string ShaData { get; set; }
    public string VersionData { get; set; }
    public string BuildDate { get; set; }
    public bool AddStartMenuShortcut { get; set; } = false;
    public List<string> FilesToPreserve { get; set; }
    public string ExeName { get; set; }
    public string ExeFriendlyName { get; set; }
    public bool IsInstaller { get; set; }
    public bool IsUpdater { get; set; }
    public bool IsApp { get; set; }
    public bool IsInstalled { get; set; }

    public bool UpdateRequired { get; set; } = false;

    public ProductExecutable(string name, string bundle, string exeName)
    {
        Name = name;
        ExeName = exeName;
        Bundle = bundle;
        // The checksum and version names are formed by suffixing the bundle, so bundle "app.zip"
        // gives "app.zip.sha256" and "app.zip.version". FilesToPreserve starts empty rather than
        // null, while unset strings stay null.
        Sha = bundle + ".sha256";
        Version = bundle + ".version";
        FilesToPreserve = new List<string>();
    }
}
