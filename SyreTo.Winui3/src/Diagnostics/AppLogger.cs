/*
 * Appends timestamped lines to a per-session log file in a chosen directory, and sends component
 * messages to the shared LiveGalleryLogger when one exists. A path update builds the file name
 * from the gallery session timestamp, stores the combined path, and then creates the directory if
 * it is missing. Both append paths share one lock. Every public method catches its exceptions and
 * writes them to Debug output instead of throwing.
 */
using System.Diagnostics;
using System.Text;
using SyreTo.Core.Logging;
using SyreTo.Core.Services;

namespace SyreTo.Winui3.Diagnostics;

/// <summary>
/// Persistent diagnostic logging infrastructure and logger adapter that writes to a session-based log file.
/// </summary>
public static class AppLogger
{
    /// <summary>
    /// Guards both append paths, so lines from different threads are written to the file one at a
    /// time.
    /// </summary>
    private static readonly object DiagLock = new object();
    private static string DiagDir = string.Empty;
    private static string DiagFile = string.Empty;

    /// <summary>
    /// Until this method or UpdateDiagnosticPaths runs, the file path stays empty and every log
    /// write is dropped.
    /// </summary>
    public static void InitializeDiagnosticLogging(string fallbackDir)
    {
        UpdateDiagnosticPaths(fallbackDir);
    }

    public static void UpdateDiagnosticPaths(string logDirectory)
    {
        try
        {
            DiagDir = logDirectory;
            var sessionLogFileName = GetSessionLogFileName();
            DiagFile = Path.Combine(DiagDir, sessionLogFileName);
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
            // If reading the session timestamp throws, the catch below builds the name from local
            // time down to the millisecond instead.
            return "SyreTo_" + LiveGalleryManager.SessionTimestamp + ".log";
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Failed to get session log filename: " + ex.Message);
            var ts = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
            return "SyreTo_" + ts + ".log";
        }
    }

    private static void EnsureDiagInfrastructure()
    {
        try
        {
            // An empty directory is skipped; the log path is then just the file name, resolved
            // against the current directory.
            if (!string.IsNullOrEmpty(DiagDir) && !Directory.Exists(DiagDir))
                Directory.CreateDirectory(DiagDir);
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
            if (string.IsNullOrEmpty(DiagFile)) return;
            var entry = DateTime.UtcNow.ToString("O") + " [App] " + message + Environment.NewLine;
            lock (DiagLock)
            {
                File.AppendAllText(DiagFile, entry, Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("DiagLog failure: " + ex.Message);
        }
    }

    public static void LogMessage(string message, string component)
    {
        try
        {
            // The file fallback runs only when no shared logger instance exists, and an exception
            // from either path is caught below.
            var logger = LiveGalleryLogger.Instance;
            if (logger != null)
            {
                logger.LogInformation(message, component);
            }
            else
            {
                FallbackLogMessage(message, component);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("LogMessage failure: " + ex.Message);
        }
    }

    private static void FallbackLogMessage(string message, string component)
    {
        if (!string.IsNullOrEmpty(DiagFile))
        {
            var entry = DateTime.UtcNow.ToString("O") + " [" + component + "] " + message + Environment.NewLine;
            lock (DiagLock)
            {
                File.AppendAllText(DiagFile, entry, Encoding.UTF8);
            }
        }
    }
}
