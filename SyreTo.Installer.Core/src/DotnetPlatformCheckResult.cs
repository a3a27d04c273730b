using System;
using System.Text.Json;

namespace SyreTo.Installer.Core;

/// <summary>
/// Result of the one-off platform consistency check.
/// </summary>
public sealed class DotnetPlatformCheckResult
{
    /// <summary>
    /// True when the installed framework version matches the runtimeconfig/target version exactly.
    /// </summary>
    public bool IsConsistent { get; init; }

    /// <summary>
    /// The actual installed framework version (when found).
    /// </summary>
    public Version? InstalledVersion { get; init; }

    /// <summary>
    /// Human-readable reason for the check result.
    /// </summary>
    public string Reason { get; init; }
}
