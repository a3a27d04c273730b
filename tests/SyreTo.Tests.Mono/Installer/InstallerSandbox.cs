using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using SyreTo.Installer.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyreTo.Tests.Mono.Installer;

/// <summary>
/// A temporary working folder for one test: the install root (Program Files is the working
/// folder under Mono), a folder builds feed, the stand-in package store, stubs/bin on PATH, and
/// its own local application data (XDG_DATA_HOME) for the settings file.
/// </summary>
internal sealed class InstallerSandbox : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "syreto-test-" + Guid.NewGuid().ToString("N"));
    public string Feed => Path.Combine(Dir, "feed");
    public string Root { get; }
    public string AppExe => Path.Combine(Root, "App", "SyreTo.exe");

    private readonly string oldCwd = Environment.CurrentDirectory;
    private readonly Dictionary<string, string?> oldEnv = new();

    public InstallerSandbox()
    {
        Directory.CreateDirectory(Feed);
        Environment.CurrentDirectory = Dir;
        Root = new InstallerManager().GetDefaultInstallPath();
        SetEnv(InstallerManager.BuildsFeedVariable, Feed);
        SetEnv("SYRETO_STUB_APPX", Path.Combine(Dir, "appx"));
        SetEnv("PATH", StubsBin() + ":" + Environment.GetEnvironmentVariable("PATH"));
        SetEnv("XDG_DATA_HOME", Path.Combine(Dir, "data"));
    }

    public string SettingsFile => Path.Combine(Dir, "data", "SyreTo", "settings.json");

    public void SetEnv(string name, string? value)
    {
        if (!oldEnv.ContainsKey(name)) oldEnv[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    private static string StubsBin([System.Runtime.CompilerServices.CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "..", "stubs", "bin"));

    /// <summary>Writes a zip of text files and returns its SHA-256 hex.</summary>
    public static string Zip(string path, params (string Name, string Text)[] files)
    {
        File.Delete(path);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var (name, text) in files)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>Publishes app-bundle.zip and an install package for <paramref name="version"/>
    /// (App/SyreTo.exe holds "app &lt;version&gt;"); builds.json lists the package alone.</summary>
    public (string Package, string Sha) PublishBuild(string version)
    {
        var appSha = Zip(Path.Combine(Feed, "app-bundle.zip"), ("SyreTo.exe", "app " + version));
        File.WriteAllText(Path.Combine(Feed, "app-bundle.zip.sha256"), appSha);
        File.WriteAllText(Path.Combine(Feed, "app-bundle.zip.version"), version);
        var package = Path.Combine(Feed, $"SyreTo-{version}.zip");
        var sha = Zip(package, ("App/SyreTo.exe", "app " + version), ("App/app-bundle.zip.sha256", appSha));
        File.WriteAllText(Path.Combine(Feed, "builds.json"),
            $"[{{\"zip\":\"{Path.GetFileName(package)}\",\"sha256\":\"{sha}\",\"datetime\":\"{version}\"}}]");
        return (package, sha);
    }

    /// <summary>Writes the feed with stubs/make-feed.sh: the stand-in app and the real migration manager.</summary>
    public void MakeFeed(string version)
    {
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("bash",
            $"\"{Path.Combine(StubsBin(), "..", "make-feed.sh")}\" \"{Feed}\" {version}") { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>Starts a native process named <paramref name="name"/> (a copy of sleep).</summary>
    public System.Diagnostics.Process StartFakeProcess(string name)
    {
        var exe = Path.Combine(Dir, "processes", name);
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.Copy("/bin/sleep", exe, true);
        return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "60") { UseShellExecute = false })!;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = oldCwd;
        foreach (var kv in oldEnv) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        try { Directory.Delete(Dir, true); } catch { }
    }
}
