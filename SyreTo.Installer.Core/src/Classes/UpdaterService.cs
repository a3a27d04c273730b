using System.Diagnostics;

namespace SyreTo.Installer.Core.Classes;

/// <summary>
/// Runs the external programs that install prerequisites: winget, or a downloaded runtime
/// installer. Advanced mode shows their console windows.
/// </summary>
public static class UpdaterService
{
    /// <summary>Exit code with which Windows installers report success that needs a restart.</summary>
    private const int ExitCodeRestartRequired = 3010;

    public static Task<PrerequisiteInstallResult> RunWingetPrerequisiteAsync(string packageId, string source, bool advancedMode)
    {
        // The accept-agreement flags stop winget waiting for an answer no one can give in silent
        // mode, and --exact stops the id matching other packages.
        var args = $"install --id {packageId} --exact --source {source} --silent --accept-package-agreements --accept-source-agreements";
        return RunAsync("winget", args, advancedMode, packageId);
    }

    public static Task<PrerequisiteInstallResult> RunPrerequisiteInstallerAsync(string exePath, string args, bool advancedMode)
    {
        return RunAsync(exePath, args, advancedMode, Path.GetFileName(exePath));
    }

    private static async Task<PrerequisiteInstallResult> RunAsync(string fileName, string args, bool advancedMode, string what)
    {
        InstallerLogger.Info($"UpdaterService: running {fileName} {args}");
        try
        {
            // CreateNoWindow only takes effect with UseShellExecute false, so both are set
            // together.
            using var process = Process.Start(new ProcessStartInfo(fileName, args)
            {
                UseShellExecute = false,
                CreateNoWindow = !advancedMode,
            });
            // Process.Start returns null when no new process was started, which is reported as a
            // failure rather than waited on.
            if (process is null)
                return new PrerequisiteInstallResult { Message = $"{fileName} could not be started." };

            await process.WaitForExitAsync().ConfigureAwait(false);
            int code = process.ExitCode;
            InstallerLogger.Info($"UpdaterService: {fileName} exited with code {code}");
            // Only 0 and 3010 count as success; any other code fails and its value is kept in the
            // message.
            return code switch
            {
                0 => new PrerequisiteInstallResult { IsSuccessful = true, Message = $"{what} installed." },
                ExitCodeRestartRequired => new PrerequisiteInstallResult { IsSuccessful = true, RestartRequired = true, Message = $"{what} installed; a restart is required." },
                _ => new PrerequisiteInstallResult { Message = $"{what}: {fileName} exited with code {code}." },
            };
        }
        catch (Exception ex)
        {
            // Start failures, such as a missing executable, come back as a failed result instead
            // of an exception.
            InstallerLogger.Warn($"UpdaterService: {fileName} failed to run: {ex.Message}");
            return new PrerequisiteInstallResult { Message = $"{fileName} could not be run: {ex.Message}" };
        }
    }
}
