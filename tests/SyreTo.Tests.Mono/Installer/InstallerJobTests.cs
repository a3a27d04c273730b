/*
 * Runs each installer job end to end, through WizardForm in the launch mode Program.Main would
 * pass, or through InstallerManager directly. Each test builds an InstallerSandbox and then either
 * publishes a build with PublishBuild and installs it, or builds a full feed with MakeFeed. It
 * then steps the wizard by waiting for a page type, changing its controls and pressing Next, and
 * pumps until the form hides or a label shows up. The assertions check the files left under the
 * install root, the settings file and the gallery folder.
 */
using System.IO.Pipes;
using System.Windows.Forms;
using SyreTo.Installer;
using SyreTo.Installer.Core;
using SyreTo.Installer.Pages;
using Xunit;

namespace SyreTo.Tests.Mono.Installer;

/// <summary>One test per installer job, run through WizardForm and the pages as Program.Main starts them.</summary>
public class InstallerJobTests
{
    [Fact]
    public void FreshInstall_WizardInstallsFromFeed_AndNextStartFindsIt()
    {
        using var box = new InstallerSandbox();
        // MakeFeed runs make-feed.sh, so this feed ships the real migration manager that creates
        // the gallery database.
        box.MakeFeed("1.0.0");
        var gallery = Path.Combine(box.Dir, "gallery");

        using (var form = Wizard.Show(new WizardForm()))
        {
            Wizard.WaitFor<WelcomePage>(form);
            Wizard.Next(form);
            // The prerequisites page installs the App SDK through winget and moves on by itself.
            var storage = Wizard.WaitFor<StorageLocationPage>(form);
            Wizard.Find<TextBox>(storage).Text = gallery;
            Wizard.Next(form);
            var options = Wizard.WaitFor<OptionsPage>(form);
            // Clears the first check box on the options page before finishing.
            Wizard.Find<CheckBox>(options).Checked = false;
            Wizard.Next(form);
            // Pumps until the wizard hides itself, which ends the install.
            Wizard.Pump(() => !form.Visible);
        }

        Assert.True(File.Exists(box.AppExe));
        using (var settings = System.Text.Json.JsonDocument.Parse(File.ReadAllText(box.SettingsFile)))
            Assert.Equal(gallery, settings.RootElement.GetProperty("Directory_LiveGalleryRoot").GetString());
        var database = File.ReadAllText(Path.Combine(gallery, "Data", "SyreTo.db"));
        Assert.StartsWith("SQLite format 3", database);
        // The migration history row proves the migration manager really ran against the chosen
        // gallery folder.
        Assert.Contains("_InitialCreate", database);   // a row of __EFMigrationsHistory
        using var again = Wizard.Show(new WizardForm());
        // A second wizard now opens on the existing installation page, so the install is detected
        // from what it left behind.
        Wizard.WaitFor<ExistingInstallationPage>(again);
    }

    [Fact]
    public void Repair_ReinstallsDamagedFiles()
    {
        using var box = new InstallerSandbox();
        var (package, sha) = box.PublishBuild("1.0.0");
        Assert.True(PackageInstaller.InstallFromZip(package, sha, box.Root));
        // Damages the installed exe and writes a settings file, so repair has both something to
        // restore and a gallery path to show.
        File.WriteAllText(box.AppExe, "damaged");
        Directory.CreateDirectory(Path.GetDirectoryName(box.SettingsFile)!);
        File.WriteAllText(box.SettingsFile, "{\"Directory_LiveGalleryRoot\": \"/srv/gallery\"}");

        using var form = Wizard.Show(new WizardForm(LaunchMode.Repair));
        var options = Wizard.WaitFor<OptionsPage>(form);

        // Reaching the options page in Repair mode means the reinstall is done, so the exe already
        // reads 1.0.0 again.
        Assert.Equal("app 1.0.0", File.ReadAllText(box.AppExe));
        Assert.NotNull(Wizard.Find<Label>(options, l => l.Text == "/srv/gallery"));
    }

    [Fact]
    public void Modify_UninstallChoiceRemovesProgramFiles()
    {
        using var box = new InstallerSandbox();
        var (package, sha) = box.PublishBuild("1.0.0");
        Assert.True(PackageInstaller.InstallFromZip(package, sha, box.Root));

        using var form = Wizard.Show(new WizardForm(LaunchMode.Maintenance));
        var page = Wizard.WaitFor<MaintenancePage>(form);
        // Picks the Uninstall choice on the maintenance page by the start of its text.
        Wizard.Find<RadioButton>(page, r => r.Text.StartsWith("Uninstall")).Checked = true;
        Wizard.Next(form);
        Wizard.WaitFor<UninstallPage>(form);
        Wizard.Pump(() => !form.Visible);

        Assert.False(Directory.Exists(box.Root));
    }

    [Fact]
    public void Uninstall_CancelledWhileTheTrayHostStops_KeepsProgramFiles()
    {
        using var box = new InstallerSandbox();
        var (package, sha) = box.PublishBuild("1.0.0");
        Assert.True(PackageInstaller.InstallFromZip(package, sha, box.Root));
        // A running process named SyreTo.TrayHost keeps the uninstall waiting, which leaves time
        // to click Cancel.
        using var tray = box.StartFakeProcess("SyreTo.TrayHost");

        using var form = Wizard.Show(new WizardForm(LaunchMode.Maintenance));
        var page = Wizard.WaitFor<MaintenancePage>(form);
        Wizard.Find<RadioButton>(page, r => r.Text.StartsWith("Uninstall")).Checked = true;
        Wizard.Next(form);
        var uninstall = Wizard.WaitFor<UninstallPage>(form);
        var cancel = Wizard.Find<Button>(uninstall, b => b.Text == "Cancel");
        // Cancel is clicked only once it is enabled; clicking earlier would not cancel anything.
        Wizard.Pump(() => cancel.Enabled);
        cancel.PerformClick();
        Wizard.Pump(() => Wizard.Find<Label>(uninstall, l => l.Text == "Uninstall was cancelled.") != null);

        Assert.True(Directory.Exists(box.Root));
    }

    [Fact]
    public void Uninstall_ShutsDownWorkerOverPipe_AndRemovesRoot()
    {
        using var box = new InstallerSandbox();
        var (package, sha) = box.PublishBuild("1.0.0");
        Assert.True(PackageInstaller.InstallFromZip(package, sha, box.Root));
        var worker = box.StartFakeProcess("SyreTo.Worker");
        var tray = box.StartFakeProcess("SyreTo.TrayHost");

        // The worker's side: read one packet, then exit as the real worker and tray host would.
        using var pipe = new NamedPipeServerStream("SyreTo.Worker", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var received = Task.Run(() =>
        {
            pipe.WaitForConnection();
            var packet = new byte[16];
            int n = 0, r;
            while (n < packet.Length && (r = pipe.Read(packet, n, packet.Length - n)) > 0) n += r;
            // Killing both processes once the packet arrives lets the uninstall see them exit.
            worker.Kill();
            tray.Kill();
            return packet.Take(n).ToArray();
        });

        var started = DateTime.UtcNow;
        new InstallerManager().Uninstall();

        var payload = System.Text.Encoding.UTF8.GetBytes("{\"Type\":9}");
        // The expected packet is the fixed header bytes, with the payload length in the third
        // byte, followed by the JSON payload.
        Assert.Equal(new byte[] { 1, 0x02, (byte)payload.Length, 0, 0, 0 }.Concat(payload), received.Result);
        // Passing in under 8 s shows the processes stopped after the pipe message, before the 10 s
        // force-kill.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(8), "worker and tray host should stop gracefully, not by the 10 s force-kill");
        Assert.True(worker.HasExited && tray.HasExited);
        Assert.False(Directory.Exists(box.Root));
    }

    [Fact]
    public async Task UpdateCheck_InstallsChangedBundle_AndThenIsUpToDate()
    {
        using var box = new InstallerSandbox();
        var (package, sha) = box.PublishBuild("1.0.0");
        Assert.True(PackageInstaller.InstallFromZip(package, sha, box.Root));
        // Publishing 2.0.0 replaces the feed's bundle, its hash and its version file, so the check
        // finds a changed bundle.
        box.PublishBuild("2.0.0");
        var manager = new InstallerManager();

        var updated = await manager.CheckUpdate(box.Root, allowDangerous: true);

        // Only the App bundle is reported, and its version file is updated to 2.0.0.
        Assert.Equal(new[] { "App" }, updated.Select(p => p.Name));
        Assert.Equal("app 2.0.0", File.ReadAllText(box.AppExe));
        Assert.Equal("2.0.0", File.ReadAllText(Path.Combine(box.Root, "App", "app-bundle.zip.version")));
        // A second check with nothing new in the feed installs nothing.
        Assert.Empty(await manager.CheckUpdate(box.Root, allowDangerous: true));
    }
}
