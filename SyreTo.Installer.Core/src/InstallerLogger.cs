namespace SyreTo.Installer.Core;

using System.Diagnostics;

// Static logger for installer diagnostics.
// All messages are written to a temporary log file so they remain accessible
// after the installer exits, regardless of whether a debugger is attached.
public static class InstallerLogger
{
	private static readonly object FileLock = new();
	private static readonly string LogFile;

	public static string LogFilePath => LogFile;

	static InstallerLogger()
	{
		// Second resolution: two installer runs started within the same second share one file and
		// append to it.
		var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
		LogFile = Path.Combine(Path.GetTempPath(), $"SyreTo_Installer_{timestamp}.log");
		// Field initializers run before this body, so FileLock already exists; LogFile must be set
		// before this call or the write has no path.
		WriteToFile("INFO", $"InstallerLogger started. Log file: {LogFile}");
	}

	public static void Info(string message)
	{
		Trace.TraceInformation(message);
		WriteToFile("INFO", message);
	}

	public static void Warn(string message)
	{
		Trace.TraceWarning(message);
		WriteToFile("WARN", message);
	}

	public static void Error(string message, Exception? ex = null)
	{
		var full = ex != null ? $"{message}: {ex}" : message;
		Trace.TraceError(full);
		WriteToFile("ERROR", full);
	}

	private static void WriteToFile(string level, string message)
	{
		try
		{
			var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
			// The lock serialises threads in this process only; other processes writing the same
			// file are not covered.
			lock (FileLock)
			{
				File.AppendAllText(LogFile, line + Environment.NewLine);
			}
		}
		catch
		{
			// Best-effort — never let logging crash the installer
		}
	}
}
