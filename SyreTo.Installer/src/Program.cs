/*
 * Entry point of an installer that picks a launch path from the command-line arguments before
 * showing the setup wizard. "--uninstall" asks for confirmation and runs
 * InstallerManager.Uninstall with no wizard, while "--repair" and "--modify" open WizardForm in
 * the matching LaunchMode. "--elevated-install" runs PackageInstaller.InstallFromZip directly and
 * exits with a status code. With no matching flag, the process checks for administrator rights and
 * can relaunch itself through "runas". It then offers to start a newer installed copy of the
 * installer, and otherwise opens the default wizard. The checks run in that order, so the first
 * matching branch wins and the rest are skipped.
 */
using SyreTo.Installer.Core;
using System.Diagnostics;

namespace SyreTo.Installer
{
    static class Program
    {
        /// <summary>
        /// WinForms windows and MessageBox need a single-threaded COM apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // The flag is matched at any position in args. This branch runs before the
            // administrator check below, so uninstall proceeds with whatever rights the process
            // already has.
            if (args != null && args.Contains("--uninstall"))
            {
                try
                {
                    var confirm = MessageBox.Show(
                        "This will uninstall SyreTo and remove all program files.\n\nYour personal photos and settings will not be deleted.\n\nContinue?",
                        "Uninstall SyreTo",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    // Any answer other than Yes, including closing the dialog, ends the process
                    // with nothing removed.
                    if (confirm != DialogResult.Yes) return;

                    var im = new SyreTo.Installer.Core.InstallerManager();
                    // With no wizard window open, the manager's progress messages are routed to
                    // InstallerLogger so uninstall steps still leave a record.
                    im.LogMessage = (msg) => SyreTo.Installer.Core.InstallerLogger.Info(msg);
                    im.Uninstall();
                    MessageBox.Show("SyreTo has been uninstalled.", "Uninstall complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Uninstall failed: {ex.Message}", "Uninstall error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // The user sees the error first, and the full exception is then written to the
                    // log.
                    SyreTo.Installer.Core.InstallerLogger.Error("--uninstall failed", ex);
                }
                // Reached after success and after failure alike, so uninstall mode never falls
                // through to the wizard.
                return;
            }

            // Repair mode
            if (args != null && args.Contains("--repair"))
            {
                // Repair and modify skip both the administrator check and the newer-installer
                // check further down.
                ApplicationConfiguration.Initialize();
                Application.Run(new WizardForm(LaunchMode.Repair));
                return;
            }

            // Maintenance mode
            if (args != null && args.Contains("--modify"))
            {
                ApplicationConfiguration.Initialize();
                Application.Run(new WizardForm(LaunchMode.Maintenance));
                return;
            }

            try
            {
                // The flag must be the first argument and needs two more values. For example,
                // "--elevated-install <package> <manifest>" installs into ProgramFiles\SyreTo, and
                // a fourth argument replaces that target directory.
                if (args != null && args.Length >= 3 && args[0] == "--elevated-install")
                {
                    string pkg = args[1];
                    string manifest = args[2];
                    string install = args.Length >= 4 ? args[3] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SyreTo");
                    // Exit codes separate the outcomes: 0 when InstallFromZip returns true, 2 when
                    // it returns false, and 3 when it throws.
                    bool ok = PackageInstaller.InstallFromZip(pkg, manifest, install);
                    if (ok)
                    {
                            MessageBox.Show("Installation completed successfully.", "Installer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Environment.Exit(0);
                    }
                    else
                    {
                        MessageBox.Show("Installation failed during elevated operation.", "Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Environment.Exit(2);
                    }
                    return;
                }
            }
            catch (Exception elevEx)
            {
                // The dialog is wrapped so that a failure to show UI still lets the process exit
                // with code 3.
                try { MessageBox.Show($"Installer elevated-install failed: {elevEx.Message}", "Installer", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
                Environment.Exit(3);
                return;
            }

            // Ensure elevation so we can access Program Files and related folders
            try
            {
                // WindowsIdentity is disposable, so the token handle is released once the role
                // check is done.
                using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    var principal = new System.Security.Principal.WindowsPrincipal(identity);
                    bool isAdmin = principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

                    // A failed check of any kind lands in the empty catch below, and startup then
                    // carries on as if the user were an administrator.
                    if (!isAdmin)
                    {
                        DialogResult requestElevation = DialogResult.None;
                        try
                        {
                            requestElevation = MessageBox.Show(
                                "This installer requires administrator privileges. Restart as administrator now?",
                                "Elevation required",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question);
                        }
                        catch
                        {
                            // If showing UI fails, do not attempt elevation.
                            requestElevation = DialogResult.No;
                        }

                        if (requestElevation == DialogResult.Yes)
                        {
                            try
                            {
                                // Shell execution with the "runas" verb makes Windows show the UAC
                                // prompt before starting a new copy of this executable.
                                var startInfo = new ProcessStartInfo
                                {
                                    FileName = Application.ExecutablePath,
                                    UseShellExecute = true,
                                    Verb = "runas"
                                };
                                // If the user declines the UAC prompt, Process.Start throws, so a
                                // cancelled prompt also ends up in the error dialog below.
                                Process.Start(startInfo);
                            }
                            catch (Exception ex)
                            {
                                string details = $"Failed to restart elevated. Please close the installer and run it again by right-clicking and selecting 'Run as administrator'.\n\nIf you continue to see this message, check your Windows UAC settings or temporarily disable antivirus software.\n\nError details: {ex.Message}";
                                try { MessageBox.Show(details, "Elevation failed", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
                                try
                                {
                                    // The relative path writes the log into the current working
                                    // directory, and any write failure is ignored.
                                    File.AppendAllText("InstallerElevationError.log", $"{DateTime.Now}: {ex}{Environment.NewLine}");
                                }
                                catch { }
                            }

                            // The non-elevated process exits whether or not the relaunch started,
                            // leaving any further work to the elevated copy.
                            return;
                        }
                        else
                        {
                            try { MessageBox.Show("Installer must be run as administrator. Exiting.", "Administrator required", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                            return;
                        }
                    }
                }
            }
            catch
            {
                // if elevation check fails for any reason, continue and let the installer attempt to run (may still need admin)
            }

            // Check if a newer version of this installer is already installed.
            // If so, warn the user and offer to launch the installed one instead.
            try
            {
                // Compares this executable with the installer copy inside the default install
                // directory. A non-empty result is the path of an installed copy that the helper
                // judged newer.
                var mgr = new SyreTo.Installer.Core.InstallerManager();
                var installDir = mgr.GetDefaultInstallPath();
                var installedInstallerPath = mgr.GetInstallerExecutablePath(installDir);
                var newerInstalled = SyreTo.Installer.Helpers.InstallerUpdateHelper.GetNewerInstalledInstallerPath(
                    Application.ExecutablePath,
                    installedInstallerPath
                );

                if (!string.IsNullOrEmpty(newerInstalled))
                {
                    // FileVersion may be null, in which case the message shows "unknown".
                    var currentVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
                    var installedVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(newerInstalled);

                    var message =
                        $"A newer version of the installer is already installed on this computer.\n\n" +
                        $"  Installed version:  {installedVersion.FileVersion ?? "unknown"}\n" +
                        $"  This copy:          {currentVersion.FileVersion ?? "unknown"}\n\n" +
                        $"Using an older installer may cause problems.\n\n" +
                        $"Would you like to open the installed installer instead?";

                    // Button1 is Yes, so pressing Enter switches to the installed copy.
                    var result = MessageBox.Show(
                        message,
                        "Newer Installer Available",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1);

                    if (result == DialogResult.Yes)
                    {
                        try
                        {
                            // The installed copy is also started elevated through "runas", which
                            // shows a UAC prompt even when this process is already elevated.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = newerInstalled,
                                UseShellExecute = true,
                                Verb = "runas"
                            });
                        }
                        catch (Exception launchEx)
                        {
                            MessageBox.Show(
                                $"Could not launch the installed installer.\n\nPath: {newerInstalled}\n\nError: {launchEx.Message}",
                                "Launch Failed",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                        }
                        // This copy stops after a Yes answer whether the launch succeeded or
                        // failed, so two installers never run side by side from this path.
                        return;
                    }

                    // User chose to continue with the older copy - allow it
                }
            }
            catch
            {
                // If the version comparison fails, continue with the normal startup
            }

            // Applies the project's WinForms startup settings, which must happen before the first
            // form is created and shown.
            ApplicationConfiguration.Initialize();
            Application.Run(new WizardForm());
        }
    }
}
