using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SyreTo.Winui3.Utilities;

/// <summary>
/// Provides utility methods for retrieving information about the packaged application.
/// </summary>
public static class PackageInfoUtil
{
    /// <summary>
    /// Retrieves detailed information about the current application package. Uses the currently
    /// running executable path to collect metadata, including file paths, build date, and
    /// release identifier.
    /// </summary>
    /// <returns>A <see cref="PackageInfo"/> object containing information about the package, including file
    /// paths, build date, and debug details.</returns>
    public static PackageInfo GetCurrentPackageInfo()
    {
        string exePath = GetCurrentExePath();
        PackageInfo package = new PackageInfo()
        {
            ExePath = GetCurrentExePath(),
            ExeName = GetCurrentExeName(),
            BuildDateUtc = GetBuildDateLocal(exePath),
            ShaFile = GetShaFile()
        };

        List<string> lines = new List<string>();

        string builtLine = $"built: {package.BuildDateUtc:yyyy-MM-dd HH:mm:ss}";
        // If no logger instance exists, the line is still added to DebugString but is not logged.
        Core.Logging.LiveGalleryLogger.Instance?.LogInformation(builtLine);
        lines.Add(builtLine);

        string shaValue = package.ShaFile.ShaValue;
        // This keeps at most seven characters. For example, "abcdef123" becomes "abcdef1", and
        // shorter values stay as they are.
        string shortSha = shaValue.Length > 7 ? shaValue.Substring(0, 7) : shaValue;
        // An empty hash, including the case where no matching file exists, shows as "n/a" without
        // the "SHA:" prefix.
        string shaLine = string.IsNullOrEmpty(shortSha) ? "n/a" : $"SHA: {shortSha}";
        lines.Add(shaLine);

        package.DebugString = string.Join(" | ", lines);

        return package;
    }


    /// <summary>
    /// Retrieves the build date of the specified file in the local time zone, using the PE header
    /// stored in the file.
    /// </summary>
    /// <remarks>The returned build date reflects the time set in the PE header timestamp, converted to the
    /// local time zone. For accurate results, ensure the file is a valid executable or dynamic link library
    /// file.</remarks>
    /// <param name="filePath">The path to the executable or dynamic link library file.</param>
    /// <returns>The build timestamp of the specified <paramref name="filePath"/> in the local time zone.</returns>
    public static DateTime GetBuildDateLocal(string filePath)
    {
        DateTime utcTime = GetBuildDateUtc(filePath);
        // SpecifyKind forces the value to be read as UTC, so ToLocalTime always shifts it, even if
        // the incoming Kind were Local.
        return DateTime.SpecifyKind(utcTime, DateTimeKind.Utc).ToLocalTime();
    }


    /// <summary>
    /// Returns the build date of the specified file as a string in local time, using the PE header
    /// timestamp of the file.
    /// </summary>
    /// <param name="filePath">The full path of the file for which to retrieve the build date.</param>
    /// <param name="format">The format string to use when converting the date to a string. The default is "yyyy-MM-dd HH:mm:ss".</param>
    /// <returns>A string representation of the file's build date in local time, formatted according to the specified
    /// format.</returns>
    public static string GetBuildDateLocalString(string filePath, string format = "yyyy-MM-dd HH:mm:ss")
    {
        return GetBuildDateLocal(filePath).ToString(format);
    }


    /// <summary>
    /// Retrieves information about the SHA file located in the application's base directory.
    /// </summary>
    /// <remarks>The method searches for files with a `.sha` extension in the application's base directory. If multiple matching files are found,
    /// only the first one is processed. If no matching files are found, the method returns a default `ShaFile` instance with empty
    /// properties.</remarks>
    /// <returns>A <see cref="ShaFile"/> object containing the file name and the SHA value. If no SHA file is found, the method
    /// returns a <see cref="ShaFile"/> instance with empty <c>FileName</c> and <c>ShaValue</c> properties.</returns>
    public static ShaFile GetShaFile()
    {
        DirectoryInfo jsonDir = new DirectoryInfo(AppContext.BaseDirectory);
        // The pattern matches any extension beginning with ".sha". GetFiles does not guarantee any
        // order, so when several files match, which one is read is not fixed.
        FileInfo[] shaFile = jsonDir.GetFiles("*.sha*");
        bool found = shaFile.Any();
        if (found)
        {
            FileInfo fileInfo = shaFile[0];
            // Trim drops a trailing newline, so the hash prints on one line and its length check
            // counts only the hash characters.
            string value = File.ReadAllText(fileInfo.FullName).Trim();
            return new ShaFile()
            {
                FileName = fileInfo.Name,
                ShaValue = value
            };
        }

        return new ShaFile()
        {
            FileName = string.Empty,
            ShaValue = string.Empty
        };
    }


    /// <summary>
    /// Retrieves the full file path of the executable for the currently active application.
    /// </summary>
    /// <remarks>This method is useful when you need to locate the executable file of the active process or
    /// troubleshoot issues with application paths. The method relies on accessing process information, which may require appropriate
    /// permissions depending on the execution environment.</remarks>
    /// <returns>A string containing the absolute path to the executable file of the current application.</returns>
    public static string GetCurrentExePath()
    {
        // Assembly.Location can be empty, for example in single-file deployments, so each source
        // is checked and the next one is tried.
        string? path = Assembly.GetEntryAssembly()?.Location;
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            return path;
        }

        path = Process.GetCurrentProcess().MainModule?.FileName;
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            return path;
        }

        // Fallback: first arg (typically the exe) or process name + base directory
        string[] args = Environment.GetCommandLineArgs();
        if (args.Length > 0 && !string.IsNullOrEmpty(args[0]))
        {
            // A relative first argument is resolved against the current directory, which may
            // differ from the program's folder.
            string? arg0 = Path.GetFullPath(args[0]);
            if (File.Exists(arg0))
            {
                return arg0;
            }
        }

        // Last resort: process name + .exe in base directory
        string processName = Process.GetCurrentProcess().ProcessName;
        // This path is not checked for existence, so callers can receive a path to a file that is
        // not there.
        return Path.Combine(AppContext.BaseDirectory, processName + ".exe");
    }


    /// <summary>
    /// Retrieves the file name of the currently executing application.
    /// </summary>
    /// <returns>A string containing the file name of the current executable. The name includes the file extension but
    /// does not include the full path.</returns>
    public static string GetCurrentExeName() => Path.GetFileName(GetCurrentExePath());


    /// <summary>
    /// Retrieves the UTC build date from the PE header of the specified executable file, falling back to
    /// the file's last write time if the header timestamp is unavailable or implausible.
    /// </summary>
    /// <remarks>If the file is not a valid PE file, or if the timestamp from the header is missing or
    /// invalid, the method returns the file's last write time as a fallback. This approach may be inaccurate
    /// when the file has been copied or moved, as file system attributes can change independently of the file's
    /// build time.</remarks>
    /// <param name="filePath">The full path to the executable file for which to retrieve the build date.</param>
    /// <returns>A DateTime value representing the build date of the file in Coordinated Universal Time (UTC). If the PE
    /// header timestamp is invalid, the file's last write time in UTC is returned instead.</returns>
    public static DateTime GetBuildDateUtc(string filePath)
    {
        // Two kilobytes is enough to reach the PE header in common executables. ReadExactly throws
        // if the file is shorter than this, so very small or truncated files fail here rather than
        // falling back to the last write time.
        const int headerSize = 1024 * 2;
        byte[] buffer = new byte[headerSize];

        // FileShare.ReadWrite lets this open a file that another process, including the running
        // program itself, holds open for writing.
        using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            stream.ReadExactly(buffer, 0, buffer.Length);
        }

        // The DOS header keeps the PE signature's file offset at 0x3C. For example, if that offset
        // is 0x80, the timestamp is read from 0x88. An offset that points past the 2048-byte
        // buffer makes BitConverter throw instead of returning a date.
        int peOffset = BitConverter.ToInt32(buffer, 0x3C);
        // This skips the 4-byte "PE\0\0" signature, the 2-byte Machine field and the 2-byte
        // NumberOfSections field to reach the COFF TimeDateStamp, which counts seconds since 1970
        // UTC.
        int timestamp = BitConverter.ToInt32(buffer, peOffset + 8);

        DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // A stamp of 0 gives 1970-01-01, and a negative stamp gives an earlier date. Both fail the
        // 1980 check below and fall back to the file's last write time.
        DateTime result = epoch.AddSeconds(timestamp);

        // If we got garbage, fall back to file system
        if (result.Year < 1980 || result > DateTime.UtcNow.AddYears(1))
            return File.GetLastWriteTimeUtc(filePath);

        return result;
    }


    /// <summary>
    /// Represents metadata about a software package, including file paths, build date, and debugging information.
    /// </summary>
    /// <remarks>Use this class to access and manage information about a package's executable, build timestamp,
    /// and related diagnostics. All properties are initialized to default values and can be updated as needed.</remarks>
    public class PackageInfo
    {
        /// <summary>
        /// Gets or sets the full file system path to the associated executable.
        /// </summary>
        public string ExePath { get; set; } = string.Empty;


        /// <summary>
        /// Gets or sets the name of the executable file associated with this instance.
        /// </summary>
        public string ExeName { get; set; } = string.Empty;


        /// <summary>
        /// Gets or sets the date when the item was built, expressed in Coordinated Universal Time (UTC).
        /// </summary>
        public DateTime BuildDateUtc { get; set; }


        /// <summary>
        /// Gets or sets the SHA file associated with this instance.
        /// </summary>
        public ShaFile ShaFile { get; set; } = null!;


        /// <summary>
        /// Gets or sets a diagnostic string that provides additional debugging information about the package instance.
        /// </summary>
        public string DebugString { get; set; } = null!;
    }


    /// <summary>
    /// Represents information about a SHA file, including its file name and SHA value.
    /// </summary>
    /// <remarks>The <see cref="ShaFile"/> class is used to encapsulate details about a SHA file, such as its
    /// file name and corresponding SHA value. This can be useful for file integrity checks, comparisons, or other
    /// operations that require SHA-related data.</remarks>
    public class ShaFile
    {
        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the SHA value read from the file.
        /// </summary>
        public string ShaValue { get; set; } = string.Empty;
    }
}
