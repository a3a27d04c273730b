/*
 * Appends timestamped lines tagged [App] to a log file named from the local time of the path
 * update. The file sits in a chosen directory or, by default, in a folder under the system temp
 * path. A path update stores the combined file path and creates the directory if needed. DiagLog
 * writes nothing until a path exists, and all appends share one lock. Failures go to Debug output
 * rather than being thrown.
 */
using System.Diagnostics;
using System.Text;

namespace SyreTo.Winui3.Infrastructure;

/// <summary>
/// Persistent diagnostic logging infrastructure that writes to a session-based log file.
/// </summary>
public static class DiagnosticLogger
{
    private static readonly object _diagLock = new object();
    private static string _diagDir = string.Empty;
    private static string _diagFile = string.Empty;

    public static void InitializeDiagnosticLogging()
    {
        // This is the default location when no other directory is given; a later
        // UpdateDiagnosticPaths call can move logging elsewhere.
        string fallbackDir = Path.Combine(Path.GetTempPath(), "LiveGallery_Diagnostic_Logs");
        UpdateDiagnosticPaths(fallbackDir);
    }

    public static void UpdateDiagnosticPaths(string logDirectory)
    {
        try
        {
            _diagDir = logDirectory;
            var sessionLogFileName = GetSessionLogFileName();
            _diagFile = Path.Combine(_diagDir, sessionLogFileName);
            EnsureDiagInfrastructure();
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Failed to update diagnostic paths: " + ex.Message);
        }
    }

    private static string GetSessionLogFileName()
    {
        try
        {
            // A new name is stamped on each call, so a path update made a millisecond or more
            // later starts a new file instead of continuing the earlier one.
            return $"SyreTo_{DateTime.Now:yyyyMMdd_HHmmssfff}.log";
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Failed to get session log filename: " + ex.Message);
            return $"SyreTo_{DateTime.Now:yyyyMMdd_HHmmssfff}.log";
        }
    }

    private static void EnsureDiagInfrastructure()
    {
        try
        {
            if (!string.IsNullOrEmpty(_diagDir) && !Directory.Exists(_diagDir))
            {
                Directory.CreateDirectory(_diagDir);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("EnsureDiagInfrastructure failure: " + ex.Message);
        }
    }

    public static void DiagLog(string message)
    {
        try
        {
            if (string.IsNullOrEmpty(_diagFile))
                return;

            var entry = DateTime.UtcNow.ToString("O") + " [App] " + message + Environment.NewLine;
            lock (_diagLock)
            {
                File.AppendAllText(_diagFile, entry, Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("DiagLog failure: " + ex.Message);
        }
    }
}
