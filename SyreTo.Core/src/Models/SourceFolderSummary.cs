using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;

namespace SyreTo.Core.Models;

/// <summary>
/// Immutable snapshot of one scan: all values are set at construction through init accessors.
/// PercentageComplete defaults to 100 while IsComplete defaults to false, so a producer must set
/// both explicitly to describe partial or finished scans consistently.
/// </summary>
public sealed class SourceFolderSummary
{
    /// <summary>
    /// Full path of the top-level scanned source root folder.
    /// </summary>
    public string SourcePath { get; init; } = string.Empty;

    /// <summary>
    /// Total number of physical files found (every extension, every file).
    /// </summary>
    public int TotalFiles { get; init; }

    /// <summary>
    /// Total number of files whose extension is in the supported-image set.
    /// </summary>
    public int TotalImageFiles { get; init; }

    /// <summary>
    /// Number of image files that are discoverable (not Hidden and not System,
    /// i.e. normal user-visible images). These are images that the standard Windows
    /// File Explorer also shows by default.
    /// </summary>
    public int DiscoverableImageFiles { get; init; }

    /// <summary>
    /// Number of image files with Hidden or System NTFS attribute set.
    /// These are normally not shown by Windows File Explorer and require Folder Options
    /// to reveal. Their presence indicates the source folder was deliberately organised
    /// to hide them, or they are system-generated files.
    /// </summary>
    public int HiddenOrSystemImageFiles { get; init; }

    /// <summary>
    /// Number of directories skipped because they have Hidden or System attributes.
    /// </summary>
    public int HiddenOrSystemDirectoryCount { get; init; }

    /// <summary>
    /// Breakdown of image files by extension (lower-case, e.g. ".jpg").
    /// </summary>
    public IReadOnlyDictionary<string, int> ImagesByExtension { get; init; } =
        new Dictionary<string, int>();

    /// <summary>
    /// Wall-clock time taken to perform the scan, in seconds.
    /// Useful for performance tuning — NAS / network drives scan significantly
    /// slower than local SSDs.
    /// </summary>
    public double ScanDurationSeconds { get; init; }

    /// <summary>
    /// Timestamp (UTC) when the scan began.
    /// </summary>
    public DateTime ScanStartTimeUtc { get; init; }

    /// <summary>
    /// Timestamp (UTC) when the scan ended.
    /// </summary>
    public DateTime ScanEndTimeUtc { get; init; }

    /// <summary>
    /// The DriveType of the scanned source root (Fixed, Removable, Network, etc.).
    /// </summary>
    public DriveType DriveType { get; init; }
    /// <summary>
    /// Percentage of work completed (0–100). For a complete scan this is 100.
    /// </summary>
    public double PercentageComplete { get; init; } = 100;

    /// <summary>
    /// <c>true</c> when the scan finished processing every file; <c>false</c> if the
    /// scan was cancelled or timed out.
    /// </summary>
    public bool IsComplete { get; init; }

    /// <summary>
    /// Human-readable description of the drive type.
    /// </summary>
    public string DriveTypeDescription => DriveType switch
    {
        DriveType.Fixed => "Local Fixed Drive (HDD/SSD)",
        DriveType.Removable => "Removable Drive (USB/SD Card)",
        DriveType.Network => "Network Drive (SMB/NAS)",
        DriveType.CDRom => "CD-ROM/DVD",
        DriveType.Ram => "RAM Disk",
        _ => "Unknown"
    };

    /// <summary>
    /// Produces a brief one-line summary suitable for log output.
    /// </summary>
    public string ToLogSummary()
    {
        // Only the three most frequent extensions are listed to keep the line short. Ties in count
        // keep no defined order, so equal counts may appear in any order between runs.
        string extBreakdown = string.Join(", ", ImagesByExtension
            .OrderByDescending(kvp => kvp.Value)
            .Take(3)
            .Select(kvp => $"{kvp.Key}={kvp.Value:N0}"));

        // Totals and directory counts are left out here; N0 adds group separators, so 12345 prints
        // as "12,345" under an English culture.
        return $"[{DriveTypeDescription}] {SourcePath} | " +
               $"Discoverable: {DiscoverableImageFiles:N0} images ({extBreakdown}) | " +
               $"Hidden/System: {HiddenOrSystemImageFiles:N0} | " +
               $"Scan: {ScanDurationSeconds:F1}s";
    }

    /// <summary>
    /// Produces a multi-line detailed report suitable for the log file or debug output.
    /// </summary>
    public string ToDetailedReport()
    {
        // Unlike the log summary, this lists every extension, largest count first, separated by
        // two spaces. An empty dictionary yields an empty list after the label.
        string extList = string.Join("  ", ImagesByExtension
            .OrderByDescending(kvp => kvp.Value)
            .Select(kvp => $"{kvp.Key}: {kvp.Value:N0}"));

        // The two percentages are computed independently from TotalImageFiles; a zero total prints
        // 0.0% instead of dividing by zero. They sum to 100% only if every image is either
        // discoverable or hidden/system.
        return $"Source folder scan complete in {ScanDurationSeconds:F1} s:\n" +
               $"  =====================================================\n" +
               $"  Drive type            {DriveTypeDescription}\n" +
               $"  Source path           {SourcePath}\n" +
               $"  -----------------------------------------------------\n" +
               $"  Total files           {TotalFiles,12:N0}\n" +
               $"  Total image files     {TotalImageFiles,12:N0}\n" +
               $"  Discoverable images   {DiscoverableImageFiles,12:N0}  " +
                 $"({(TotalImageFiles == 0 ? 0 : DiscoverableImageFiles * 100.0 / TotalImageFiles):F1}%)\n" +
               $"  Hidden/system images  {HiddenOrSystemImageFiles,12:N0}  " +
                 $"({(TotalImageFiles == 0 ? 0 : HiddenOrSystemImageFiles * 100.0 / TotalImageFiles):F1}%)\n" +
               $"  Hidden/system dirs    {HiddenOrSystemDirectoryCount,12:N0}\n" +
               $"  -----------------------------------------------------\n" +
               $"  By extension: {extList}\n" +
               $"  =====================================================";
    }
}
