/*
 * Checks the installer core rules one at a time inside an InstallerSandbox, outside the wizard.
 * Packages come from PublishBuild, running processes are copies of sleep under a chosen name, and
 * the PATH and package-store variables decide which helper tools the runtime checks find. Each
 * test builds its own sandbox, so no state carries from one test to the next.
 */
using System.IO.Pipes;
using SyreTo.Installer.Core;
using Xunit;

namespace SyreTo.Tests.Mono.Installer;

/// <summary>The rules of the installer core that the jobs rest on.</summary>
public class InstallerCoreRuleTests
{
    [Fact]
    public void ZipInstall_RefusesWrongOrMissingPackage_AndSkipsCheckWithoutSha()
    {
        using var box = new InstallerSandbox();
        var (package, _) = box.PublishBuild("1.0.0");
        var target = Path.Combine(box.Dir, "target");

        // A 64-character hash that the package does not have makes the install refuse, and the
        // target folder is never created.
        Assert.False(PackageInstaller.InstallFromZip(package, new string('0', 64), target));
        Assert.False(Directory.Exists(target));
        Assert.False(PackageInstaller.InstallFromZip(Path.Combine(box.Dir, "missing.zip"), "", target));
        // With no hash given, the same package installs, as the test name says.
        Assert.True(PackageInstaller.InstallFromZip(package, "", target));
        Assert.True(File.Exists(Path.Combine(target, "App", "SyreTo.exe")));
    }

    [Fact]
    public async Task UpdateCheck_LeavesRunningAppAlone_AndRejectsBundleWithWrongSha()
    {
        using var box = new InstallerSandbox();
        var (package, sha) = box.PublishBuild("1.0.0");
        Assert.True(PackageInstaller.InstallFromZip(package, sha, box.Root));
        box.PublishBuild("2.0.0");
        var manager = new InstallerManager();

        // While a process named SyreTo runs, a safe update check installs nothing and returns an
        // empty list.
        var app = box.StartFakeProcess("SyreTo");
        try
        {
            Assert.True(manager.IsAppRunning());
            Assert.Empty(await manager.CheckUpdate(box.Root, allowDangerous: false));
        }
        finally { app.Kill(); app.WaitForExit(); }

        // Replacing the feed's bundle hash after publishing 2.0.0 makes the downloaded bundle fail
        // its check. The installed exe must still read 1.0.0 after the throw.
        File.WriteAllText(Path.Combine(box.Feed, "app-bundle.zip.sha256"), new string('1', 64));
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.CheckUpdate(box.Root, allowDangerous: true));
        Assert.Equal("app 1.0.0", File.ReadAllText(box.AppExe));
    }

    [Fact]
    public async Task LaunchAck_TrueOnlyForAckByte_AndTimeoutEndsTheWait()
    {
        // Runs one ack wait and optionally sends one byte as a client; null means no client ever
        // connects.
        async Task<bool> Run(byte? sent)
        {
            using var server = new LaunchAckServer();
            var wait = server.WaitForAckAsync(TimeSpan.FromSeconds(2));
            if (sent is byte b)
            {
                using var client = new NamedPipeClientStream(".", server.PipeName, PipeDirection.Out);
                client.Connect(2000);
                client.WriteByte(b);
                client.Flush();
            }
            // The 6 s delay is well past the 2 s wait timeout, so a wait that failed to end on
            // timeout shows up as a failed Assert.Same rather than a hung test.
            var done = await Task.WhenAny(wait, Task.Delay(6000));
            Assert.Same(wait, done);
            return await wait;
        }

        Assert.True(await Run(LaunchAckServer.AckByte));
        Assert.False(await Run(0x01));
        // No connection at all also ends in false once the 2 s timeout passes.
        Assert.False(await Run(null));
    }

    [Fact]
    public async Task AppSdkCheck_NeedsVersion18_AndWingetInstallSatisfiesIt()
    {
        using var box = new InstallerSandbox();
        var store = Path.Combine(box.Dir, "appx");
        Directory.CreateDirectory(store);
        // The package store is the appx folder that the sandbox points SYRETO_STUB_APPX to; a 1.7
        // runtime entry alone does not pass the check.
        File.WriteAllText(Path.Combine(store, "Microsoft.WindowsAppRuntime.1.7"), "7000.498.2246.0");

        Assert.False(await RuntimeChecker.IsWindowsAppSdkInstalledAsync());
        var result = await RuntimeChecker.InstallWindowsAppSdkAsync();
        Assert.True(result.IsSuccessful, result.Message);
        Assert.True(await RuntimeChecker.IsWindowsAppSdkInstalledAsync());
    }

    [Fact]
    public async Task AppSdkInstall_FailsWithMessageWhenWingetIsMissing()
    {
        using var box = new InstallerSandbox();
        // PATH holds only the sandbox folder, so winget cannot be found and the install must
        // report failure with a message asking for a manual install.
        box.SetEnv("PATH", box.Dir);

        var result = await RuntimeChecker.InstallWindowsAppSdkAsync();

        Assert.False(result.IsSuccessful);
        Assert.Contains("manually", result.Message);
    }

    [Fact]
    public async Task DotnetPlatformCheck_FindsSharedPatch_OrReportsMismatch()
    {
        using var box = new InstallerSandbox();
        // The sandbox folder goes first on PATH, so the fake dotnet script written there is found
        // before any real one.
        box.SetEnv("PATH", box.Dir + ":" + Environment.GetEnvironmentVariable("PATH"));
        var dotnet = Path.Combine(box.Dir, "dotnet");
        void FakeDotnet(string aspNetVersion)
        {
            File.WriteAllText(dotnet, "#!/bin/sh\n" + string.Join("\n",
                "echo 'Microsoft.NETCore.App 10.0.1 [/x]'", "echo 'Microsoft.NETCore.App 10.0.2 [/x]'",
                "echo 'Microsoft.WindowsDesktop.App 10.0.1 [/x]'", "echo 'Microsoft.WindowsDesktop.App 10.0.2 [/x]'",
                $"echo 'Microsoft.AspNetCore.App {aspNetVersion} [/x]'", "echo 'Microsoft.AspNetCore.App 9.0.9 [/x]'") + "\n");
            // The script only runs as a command once it has the execute bit.
            System.Diagnostics.Process.Start("chmod", "+x " + dotnet)!.WaitForExit();
        }

        // NETCore and WindowsDesktop both list 10.0.1 and 10.0.2, so with AspNetCore at 10.0.1 the
        // only 10.0 patch all three share is 10.0.1.
        FakeDotnet("10.0.1");
        var shared = await RuntimeChecker.IsDotnetPlatformConsistentAsync("10.0");
        Assert.True(shared.IsConsistent);
        Assert.Equal(new Version(10, 0, 1), shared.InstalledVersion);

        // With AspNetCore at 10.0.3, no 10.0 patch appears in all three frameworks, so the check
        // reports a mismatch.
        FakeDotnet("10.0.3");
        var mismatch = await RuntimeChecker.IsDotnetPlatformConsistentAsync("10.0");
        Assert.False(mismatch.IsConsistent);
        Assert.Contains("mismatched", mismatch.Reason);
    }
}
