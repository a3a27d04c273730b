/*
 * Detects and installs runtime prerequisites on Windows: the .NET runtime families listed by
 * `dotnet --list-runtimes`, the ASP.NET Core 10 runtime, and the Windows App SDK runtime packages
 * listed by PowerShell. Every dotnet query goes through ExecuteProcessCaptureAsync, which runs a
 * process under a timeout and captures its output. When the `dotnet` on PATH gives nothing usable,
 * the same query is repeated against the dotnet.exe files found by GetCommonDotnetExePaths in
 * fixed folders and the registry. Installs try a list of winget package ids in order. For .NET and
 * ASP.NET Core they then fall back to an x64 offline installer taken from the 10.0 release
 * metadata, which is downloaded to the temp folder, checked against the SHA-512 hash in that
 * metadata and launched. Failures of process runs, downloads and metadata lookups are logged,
 * reported to the optional progress sink, and returned as false, null or a failed result; the
 * class keeps no state beyond the detection timeout.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using SyreTo.Installer.Core.Classes;
using Microsoft.Win32;

namespace SyreTo.Installer.Core
{
        /// <summary>
        /// Provides runtime detection and installation helpers for .NET and Windows App SDK prerequisites.
        /// </summary>
        public static class RuntimeChecker
        {
            /// <summary>
            /// Limit for each single process run, not for a whole detection: every candidate
            /// dotnet.exe gets its own 10 seconds, so the PATH dotnet plus three candidates that
            /// all hang can take about 40 seconds.
            /// </summary>
            private static readonly TimeSpan DetectionTimeout = TimeSpan.FromSeconds(10);

            /// <summary>
            /// Checks whether all three .NET platform runtime components
            /// (Microsoft.NETCore.App, Microsoft.WindowsDesktop.App, and
            /// Microsoft.AspNetCore.App) matching the given major.minor prefix share
            /// the same patch version.
            /// </summary>
            public static Task<DotnetPlatformCheckResult> IsDotnetPlatformConsistentAsync(string majorMinorPrefix, IProgress<string>? progress = null)
            {
                // Public entry point; it only supplies DetectionTimeout, so callers cannot change
                // the per-run limit.
                return IsDotnetPlatformConsistentAsync(majorMinorPrefix, DetectionTimeout, progress);
            }

            /// <summary>
            /// The result is built in four steps: one runtimes listing, a parse into a map from
            /// family name to versions, a filter of the three platform families by prefix, and an
            /// intersection. The highest version present in all three wins. For example, with
            /// prefix "10.0", NETCore {10.0.1, 10.0.2}, WindowsDesktop {10.0.1, 10.0.2} and
            /// AspNetCore {10.0.1}, the only common version is 10.0.1, which is returned with
            /// IsConsistent true.
            /// </summary>
            private static async Task<DotnetPlatformCheckResult> IsDotnetPlatformConsistentAsync(string majorMinorPrefix, TimeSpan timeout, IProgress<string>? progress)
            {
                progress?.Report("Detecting installed .NET platform runtimes...");

                // Null here means every attempt, on PATH and at each candidate path, either timed
                // out or wrote nothing to standard output; a non-zero exit code alone does not
                // reject output.
                string? output = await GetDotnetListRuntimesOutputAsync(timeout, progress).ConfigureAwait(false);
                if (string.IsNullOrEmpty(output))
                {
                    return new DotnetPlatformCheckResult
                    {
                        IsConsistent = false,
                        Reason = "dotnet --list-runtimes produced no output."
                    };
                }

                // The map compares names case-insensitively, so the three family lookups below do
                // not depend on how dotnet capitalises them.
                var installed = ParseInstalledRuntimes(output);

                // Extract the three .NET platform runtime families we care about
                installed.TryGetValue("Microsoft.NETCore.App", out var netCoreVersions);
                // A family that is absent from the output leaves its out variable null, and
                // FilterByPrefix turns that into an empty list rather than failing.
                installed.TryGetValue("Microsoft.WindowsDesktop.App", out var windowsDesktopVersions);
                installed.TryGetValue("Microsoft.AspNetCore.App", out var aspNetVersions);

                // The match is textual on Version.ToString(). Prefix "10.0" keeps 10.0.1 and
                // 10.0.3 but drops 9.0.5 and 10.1.0.
                var netCoreMatching = FilterByPrefix(netCoreVersions, majorMinorPrefix);
                var windowsDesktopMatching = FilterByPrefix(windowsDesktopVersions, majorMinorPrefix);
                var aspNetMatching = FilterByPrefix(aspNetVersions, majorMinorPrefix);

                progress?.Report("  NETCore.App:        " + FormatVersions(netCoreMatching));
                progress?.Report("  WindowsDesktop.App: " + FormatVersions(windowsDesktopMatching));
                progress?.Report("  AspNetCore.App:     " + FormatVersions(aspNetMatching));

                // Find versions that are present in all three families
                var netCoreSet = new HashSet<Version>(netCoreMatching);
                // HashSet removes duplicate listings of one version, for example the same patch
                // installed in two dotnet roots, since Version equality compares components rather
                // than references.
                var windowsDesktopSet = new HashSet<Version>(windowsDesktopMatching);
                var aspNetSet = new HashSet<Version>(aspNetMatching);

                // Stays null when no version is shared by all three sets. The comparison keeps the
                // largest common one regardless of the order in which the set yields them.
                Version? matchingVersion = null;
                foreach (var ver in netCoreSet)
                {
                    if (windowsDesktopSet.Contains(ver) && aspNetSet.Contains(ver))
                    {
                        if (matchingVersion is null || ver > matchingVersion)
                        {
                            matchingVersion = ver;
                        }
                    }
                }

                if (matchingVersion is not null)
                {
                    // Build is the third Version component, the patch number, so prefix "10.0"
                    // with 10.0.1 is reported as "10.0.1".
                    progress?.Report($"  ✓ Consistent platform patch found: {majorMinorPrefix}.{matchingVersion.Build}");
                    return new DotnetPlatformCheckResult { IsConsistent = true, InstalledVersion = matchingVersion };
                }

                // The lists are formatted again for the reason text; they hold the filtered
                // versions in their original listing order.
                var netCoreStr = FormatVersions(netCoreMatching);
                var wdStr = FormatVersions(windowsDesktopMatching);
                var aspNetStr = FormatVersions(aspNetMatching);

                string reason;
                // This decides between the two failure texts. If any family has no version under
                // the prefix, the problem is a missing component. If all three have some version
                // but none is shared, for example NETCore 10.0.2, WindowsDesktop 10.0.2 and
                // AspNetCore 10.0.1, the problem is a patch mismatch.
                if (netCoreMatching.Count == 0 || windowsDesktopMatching.Count == 0 || aspNetMatching.Count == 0)
                {
                    reason = $"One or more .NET 10 runtime components are not installed. " +
                             $"NETCore: {netCoreStr} | WindowsDesktop: {wdStr} | AspNetCore: {aspNetStr}";
                }
                else
                {
                    reason = $"Runtime components are at mismatched patch versions. " +
                             $"NETCore: {netCoreStr} | WindowsDesktop: {wdStr} | AspNetCore: {aspNetStr}. " +
                             $"All three must be at the same patch version.";
                }

                progress?.Report("  ✗ " + reason);
                return new DotnetPlatformCheckResult { IsConsistent = false, Reason = reason };
            }

            /// <summary>
            /// Returns a new list and leaves the input untouched. A null input, meaning the family
            /// was not listed, yields an empty list.
            /// </summary>
            internal static List<Version> FilterByPrefix(List<Version>? versions, string prefix)
            {
                if (versions is null) return [];
                var result = new List<Version>();
                foreach (var v in versions)
                {
                    if (v.ToString().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        result.Add(v);
                }
                return result;
            }

            /// <summary>
            /// Produces "(none)" for an empty list, otherwise the versions in list order, for
            /// example "10.0.1, 10.0.2".
            /// </summary>
            internal static string FormatVersions(List<Version> v) =>
                v.Count == 0 ? "(none)" : string.Join(", ", v);

            /// <summary>
            /// Returns the first standard output that is non-empty and not from a timed-out run,
            /// trying the PATH dotnet before the candidate paths. Exit codes and standard error are
            /// ignored here.
            /// </summary>
            private static async Task<string?> GetDotnetListRuntimesOutputAsync(TimeSpan timeout, IProgress<string>? progress)
            {
                var result = await ExecuteProcessCaptureAsync("dotnet", "--list-runtimes", timeout).ConfigureAwait(false);
                if (!result.TimedOut && !string.IsNullOrEmpty(result.StandardOutput)) return result.StandardOutput;

                // Candidate paths are resolved only after the PATH attempt fails, so the registry
                // and file checks are skipped whenever the PATH dotnet answers.
                foreach (var candidate in GetCommonDotnetExePaths())
                {
                    var attempt = await ExecuteProcessCaptureAsync(candidate, "--list-runtimes", timeout).ConfigureAwait(false);
                    if (!attempt.TimedOut && !string.IsNullOrEmpty(attempt.StandardOutput)) return attempt.StandardOutput;
                }

                return null;
            }

            /// <summary>
            /// Each listing line has the form name, version, bracketed install folder. Splitting
            /// into at most three parts keeps a folder that contains spaces inside the third part.
            /// For example, "Microsoft.NETCore.App 10.0.1 [C:\Program
            /// Files\dotnet\shared\Microsoft.NETCore.App]" yields key Microsoft.NETCore.App and
            /// version 10.0.1.
            /// </summary>
            private static Dictionary<string, List<Version>> ParseInstalledRuntimes(string output)
            {
                var dict = new Dictionary<string, List<Version>>(StringComparer.OrdinalIgnoreCase);
                // Splitting on both CR and LF with empty entries removed handles CRLF line endings
                // and the blank lines that AppendLine leaves at the end.
                var lines = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
                foreach (var raw in lines)
                {
                    var line = raw.Trim();
                    if (string.IsNullOrEmpty(line)) continue;
                    var parts = line.Split(' ', 3, StringSplitOptions.None);
                    // A line needs at least a name and a second token; anything shorter cannot
                    // carry a version and is skipped.
                    if (parts.Length < 2) continue;
                    var name = parts[0];
                    // Lines whose second token does not parse as a Version are dropped. A preview
                    // label such as 10.0.0-preview.1 fails Version.TryParse, so such runtimes
                    // never reach the map.
                    if (Version.TryParse(parts[1], out var ver))
                    {
                        if (!dict.TryGetValue(name, out var list))
                        {
                            list = [];
                            dict[name] = list;
                        }
                        // Duplicates are kept here; they are removed later when the lists become
                        // HashSets.
                        list.Add(ver);
                    }
                }
                return dict;
            }

            /// <summary>
            /// Returns true when the output of dotnet --list-runtimes contains the given
            /// version prefix, trying well-known dotnet.exe locations when the default
            /// dotnet command yields no match.
            /// </summary>
            public static Task<bool> IsDotnetRuntimeInstalledAsync(string versionPrefix)
            {
                // Detection without progress reporting, using the default per-run timeout.
                return IsDotnetRuntimeInstalledAsync(versionPrefix, DetectionTimeout, null);
            }

            public static Task<bool> IsDotnetRuntimeInstalledAsync(string versionPrefix, IProgress<string>? progress)
            {
                // Same detection with progress messages sent to the caller.
                return IsDotnetRuntimeInstalledAsync(versionPrefix, DetectionTimeout, progress);
            }

            /// <summary>
            /// Unlike the consistency check, this does not parse the listing. It looks for
            /// versionPrefix anywhere in the raw text, so a line from any runtime family, or an
            /// install folder containing the prefix, satisfies it.
            /// </summary>
            private static async Task<bool> IsDotnetRuntimeInstalledAsync(string versionPrefix, TimeSpan timeout, IProgress<string>? progress)
            {
                try
                {
                    progress?.Report("Detecting installed .NET runtimes...");
                    var output = await ExecuteProcessCaptureAsync("dotnet", "--list-runtimes", timeout).ConfigureAwait(false);

                    // A timeout of the PATH dotnet ends detection with false at once, without
                    // trying the candidate paths, whereas GetDotnetListRuntimesOutputAsync moves
                    // on to them.
                    if (output.TimedOut)
                    {
                        InstallerLogger.Warn("dotnet --list-runtimes timed out during detection");
                        progress?.Report("dotnet --list-runtimes timed out during detection");
                        return false;
                    }

                    // ExitCode is null when the process could not be started or
                    // ExecuteProcessCaptureAsync caught an exception, for example when no dotnet
                    // is on PATH. This is only logged; detection still goes on to the candidate
                    // paths.
                    if (!output.ExitCode.HasValue)
                    {
                        InstallerLogger.Warn("dotnet --list-runtimes failed to start");
                        progress?.Report("dotnet --list-runtimes failed to start. stderr: " + output.StandardError);
                    }
                    else if (output.ExitCode != 0)
                    {
                        InstallerLogger.Warn($"dotnet --list-runtimes exited with code {output.ExitCode}. stderr: {output.StandardError}");
                        progress?.Report("dotnet --list-runtimes exited with code " + (output.ExitCode.HasValue ? output.ExitCode.Value.ToString() : "<no-exit>") + ". stderr: " + output.StandardError);
                    }

                    // Output that lacks the prefix also falls through to the candidate paths,
                    // because another dotnet root may hold the wanted runtime.
                    if (!string.IsNullOrEmpty(output.StandardOutput))
                    {
                        progress?.Report("dotnet --list-runtimes output received.");
                        var found = output.StandardOutput.Contains(versionPrefix, StringComparison.OrdinalIgnoreCase);
                        progress?.Report(found ? ".NET runtime matching '" + versionPrefix + "' detected." : ".NET runtime matching '" + versionPrefix + "' not found.");
                        if (found) return true;
                    }
                    else
                    {
                        if (output.ExitCode == 0 && string.IsNullOrEmpty(output.StandardError))
                            progress?.Report("No dotnet runtimes detected (output empty). Will try known installation paths for dotnet.exe.");
                        else
                            progress?.Report("No dotnet runtimes detected (output empty). Will try known installation paths for dotnet.exe.");
                    }

                    // Each candidate has its own try block, so an exception for one path is logged
                    // and the next path is still tried.
                    var candidates = GetCommonDotnetExePaths();
                    foreach (var candidate in candidates)
                    {
                        try
                        {
                            progress?.Report("Trying dotnet at: " + candidate);
                            var attempt = await ExecuteProcessCaptureAsync(candidate, "--list-runtimes", timeout).ConfigureAwait(false);
                            // A candidate that times out is skipped rather than ending detection,
                            // which differs from the PATH attempt above.
                            if (attempt.TimedOut)
                            {
                                InstallerLogger.Warn(candidate + " --list-runtimes timed out during detection");
                                progress?.Report(candidate + " --list-runtimes timed out during detection");
                                continue;
                            }

                            if (!string.IsNullOrEmpty(attempt.StandardOutput))
                            {
                                var found = attempt.StandardOutput.Contains(versionPrefix, StringComparison.OrdinalIgnoreCase);
                                progress?.Report(found ? "Found runtime via " + candidate : "No runtime match via " + candidate);
                                if (found) return true;
                            }
                            else
                            {
                                progress?.Report(candidate + " produced no output. stderr: " + attempt.StandardError);
                            }
                        }
                        catch (Exception ex)
                        {
                            InstallerLogger.Warn("Attempt to run " + candidate + " failed: " + ex.Message);
                            progress?.Report("Attempt to run " + candidate + " failed: " + ex.Message);
                        }
                    }

                    // Reached only when neither the PATH dotnet nor any candidate produced output
                    // containing the prefix.
                    progress?.Report("No .NET runtime detected on system.");
                    return false;
                }
                catch (Exception ex)
                {
                    // Any unexpected exception in the whole detection becomes false, so callers
                    // treat an error the same as an absent runtime.
                    InstallerLogger.Error("IsDotnetRuntimeInstalledAsync failed", ex);
                    progress?.Report("Runtime detection failed: " + ex.Message);
                    return false;
                }
            }

            /// <summary>
            /// Order decides priority: fixed locations come first, registry locations after them.
            /// Each entry is made absolute, kept only if the file exists, and added once under a
            /// case-insensitive comparison. Any failure outside the per-entry handling returns an
            /// empty array, so callers simply try no extra paths.
            /// </summary>
            private static string[] GetCommonDotnetExePaths()
            {
                try
                {
                    var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    // This variable is unset on 32-bit Windows; the null entry it then produces is
                    // skipped in the normalise loop.
                    var programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                    var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                    var candidates = new List<string?>
                    {
                        // Common install locations (64-bit on x64 systems)
                        System.IO.Path.Combine(programFiles, "dotnet", "dotnet.exe"),
                        // Program Files (x86) on 64-bit Windows (32-bit dotnet installs)
                        !string.IsNullOrEmpty(programFilesX86) ? System.IO.Path.Combine(programFilesX86, "dotnet", "dotnet.exe") : null,
                        // User-level installs
                        System.IO.Path.Combine(userProfile, ".dotnet", "dotnet.exe")
                    };

                    // Fallback: check registry for installed runtime paths
                    var regPaths = GetDotnetPathsFromRegistry();
                    // Empty registry values are skipped here; values that name folders or files
                    // which do not exist are removed by the existence check below.
                    foreach (var p in regPaths)
                    {
                        if (!string.IsNullOrEmpty(p)) candidates.Add(p);
                    }

                    // Normalize and filter
                    var fixedCandidates = new List<string>();
                    foreach (var c in candidates)
                    {
                        // Covers the null placeholder for a missing Program Files (x86) folder.
                        if (string.IsNullOrEmpty(c)) continue;
                        try
                        {
                            // GetFullPath can throw on malformed input, such as illegal characters
                            // read from the registry; the empty catch skips that entry only.
                            var full = System.IO.Path.GetFullPath(c);
                            if (System.IO.File.Exists(full))
                            {
                                var already = false;
                                // A linear scan is used rather than a set so that the first-seen
                                // order survives; the list holds at most a handful of paths.
                                foreach (var f in fixedCandidates)
                                {
                                    if (string.Equals(f, full, StringComparison.OrdinalIgnoreCase))
                                    {
                                        already = true;
                                        break;
                                    }
                                }
                                if (!already)
                                    fixedCandidates.Add(full);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Every entry is an existing file at the time of the check, listed in priority
                    // order.
                    return fixedCandidates.ToArray();
                }
                catch
                {
                    return [];
                }
            }

            /// <summary>
            /// Attempt to discover dotnet.exe paths from well-known registry locations.
            /// This is a best-effort fallback to handle nonstandard installs or when PATH
            /// doesn't include dotnet for the current process.
            /// </summary>
            private static IEnumerable<string> GetDotnetPathsFromRegistry()
            {
                // Collects raw registry strings from two sources, each in its own try block so
                // that a failure in one keeps the results already found. Nothing is checked for
                // existence here; GetCommonDotnetExePaths does that.
                var results = new List<string>();
                try
                {
                    // App Paths (per-machine)
                    try
                    {
                        // The default value of an App Paths key is the full executable path and is
                        // added as is; its Path value is a folder, so dotnet.exe is appended to
                        // it. Both are added when both are present.
                        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\dotnet.exe"))
                        {
                            if (key is not null)
                            {
                                var val = key.GetValue(null);
                                if (val is not null)
                                {
                                    var s = val.ToString() ?? string.Empty;
                                    if (!string.IsNullOrEmpty(s)) results.Add(s);
                                }

                                var pathVal = key.GetValue("Path");
                                if (pathVal is not null)
                                {
                                    var pathStr = pathVal.ToString() ?? string.Empty;
                                    if (!string.IsNullOrEmpty(pathStr)) results.Add(System.IO.Path.Combine(pathStr, "dotnet.exe"));
                                }
                            }
                        }
                    }
                    catch
                    {
                        // ignore registry errors
                    }

                    // New style: Setup\InstalledVersions (64-bit and 32-bit views)
                    string[] subKeys = { @"SOFTWARE\dotnet\Setup\InstalledVersions\x64", @"SOFTWARE\dotnet\Setup\InstalledVersions\x86" };
                    // Both registry views are opened so that installs recorded under either view
                    // are found. A key seen through both views gives the same string twice, and
                    // GetCommonDotnetExePaths removes the duplicate.
                    foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                    {
                        try
                        {
                            using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
                            {
                                foreach (var sk in subKeys)
                                {
                                    try
                                    {
                                        using (var installKey = baseKey.OpenSubKey(sk))
                                        {
                                            // A missing subkey yields null, and continue moves on
                                            // to the next subkey. The using statement still
                                            // disposes nothing, which is harmless.
                                            if (installKey is null) continue;
                                            // The first non-null value is taken in the order
                                            // InstallLocation, InstallPath, then the key's default
                                            // value; the result is treated as a folder.
                                            var instVal = installKey.GetValue("InstallLocation") ?? installKey.GetValue("InstallPath") ?? installKey.GetValue(null);
                                            if (instVal is not null)
                                            {
                                                var inst = instVal.ToString() ?? string.Empty;
                                                if (!string.IsNullOrEmpty(inst)) results.Add(System.IO.Path.Combine(inst, "dotnet.exe"));
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        // ignore
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                }
                catch
                {
                    // overall fail-safe
                }

                return results;
            }

            public static Task<bool> IsWindowsAppSdkInstalledAsync()
            {
                // A null minimum makes the check use its default of 1.8.
                return IsWindowsAppSdkVersionOrGreaterInstalledAsync(null);
            }

            public static Task<bool> IsAspNetCoreRuntimeInstalledAsync()
            {
                // Supplies the default per-run timeout.
                return IsAspNetCoreRuntimeInstalledAsync(DetectionTimeout);
            }

            /// <summary>
            /// Tries the PATH dotnet and then every candidate path, skipping timed-out or silent
            /// runs, until a listing contains the literal text "Microsoft.AspNetCore.App 10.". Any
            /// 10.x version qualifies, for example a line starting "Microsoft.AspNetCore.App
            /// 10.0.1". Exceptions are logged and give false.
            /// </summary>
            private static async Task<bool> IsAspNetCoreRuntimeInstalledAsync(TimeSpan timeout)
            {
                try
                {
                    // The candidate paths are resolved before any process runs, unlike
                    // GetDotnetListRuntimesOutputAsync, which resolves them only after the PATH
                    // attempt fails.
                    var exePaths = new[] { "dotnet" }.Concat(GetCommonDotnetExePaths()).ToArray();
                    foreach (var exe in exePaths)
                    {
                        var output = await ExecuteProcessCaptureAsync(exe, "--list-runtimes", timeout).ConfigureAwait(false);
                        if (!output.TimedOut && !string.IsNullOrEmpty(output.StandardOutput))
                        {
                            if (output.StandardOutput.Contains("Microsoft.AspNetCore.App 10.", StringComparison.OrdinalIgnoreCase))
                            {
                                InstallerLogger.Info("IsAspNetCoreRuntimeInstalledAsync: found via " + exe);
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    InstallerLogger.Warn("IsAspNetCoreRuntimeInstalledAsync failed: " + ex.Message);
                }

                InstallerLogger.Info("IsAspNetCoreRuntimeInstalledAsync: Microsoft.AspNetCore.App 10.x not found");
                return false;
            }

            /// <summary>
            /// Installs only the ASP.NET Core Runtime 10.
            /// Tries winget first, then falls back to downloading the official installer.
            /// </summary>
            public static async Task<PrerequisiteInstallResult> InstallAspNetCoreRuntimeAsync(IProgress<string>? progress = null, bool advancedMode = false)
            {
                // Ids are tried in this order. The first result with IsSuccessful set is returned
                // at once; an unsuccessful result or an exception moves on to the next id.
                var packageIds = new[] { "Microsoft.DotNet.AspNetCore.10", "Microsoft.DotNet.AspNetCore.10.0", "aspnetcore-runtime-10.0" };

                foreach (var id in packageIds)
                {
                    try
                    {
                        InstallerLogger.Info("InstallAspNetCoreRuntimeAsync: trying winget id: " + id);
                        progress?.Report("Trying winget package id: " + id);
                        // Each id is passed with "winget" as the second argument and the caller's
                        // advancedMode flag.
                        var res = await UpdaterService.RunWingetPrerequisiteAsync(id, "winget", advancedMode).ConfigureAwait(false);
                        if (res.IsSuccessful)
                        {
                            progress?.Report(res.Message);
                            return res;
                        }

                        progress?.Report("Package id " + id + " did not succeed: " + res.Message);
                    }
                    catch (Exception ex)
                    {
                        InstallerLogger.Warn("InstallAspNetCoreRuntimeAsync: winget attempt for " + id + " failed: " + ex.Message);
                    }
                }

                // Fallback: download the ASP.NET Core 10 runtime x64 offline installer (.exe)
                try
                {
                    // The offline fallback is reached only after every winget id has failed. When
                    // no URL is found, nothing else is reported here and control drops to the
                    // generic failure message.
                    var url = await FindAspNetCore10OfflineInstallerUrlAsync(progress).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(url))
                    {
                        progress?.Report("Found offline installer URL: " + url);
                        // The temp file is named after the last segment of the URL path.
                        // DownloadFileAsync opens it with FileMode.Create, so an older file of the
                        // same name is overwritten.
                        var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(new Uri(url).LocalPath));
                        var dl = await DownloadFileAsync(new Uri(url), tmp, progress).ConfigureAwait(false);
                        if (dl)
                        {
                            // The release metadata is downloaded a second time to read the hash
                            // for this exact URL. A failed lookup yields null, which
                            // InstallerHashMatches rejects.
                            var expectedHash = await FindInstallerHashAsync(url).ConfigureAwait(false);
                            // The stream is held open, shared for reading only, until the end of
                            // this block, so it stays open during the installer run as well.
                            using var installerStream = System.IO.File.Open(tmp, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                            // The installer runs only when its SHA-512 equals the metadata hash. A
                            // mismatch or a missing hash is logged and falls through to the
                            // failure result.
                            if (InstallerHashMatches(installerStream, expectedHash))
                            {
                                progress?.Report("Launching ASP.NET Core 10 offline installer...");
                                // The installer is started with the "/install" argument and the
                                // caller's advancedMode flag, and its result is returned
                                // unchanged.
                                var r = await UpdaterService.RunPrerequisiteInstallerAsync(tmp, "/install", advancedMode).ConfigureAwait(false);
                                progress?.Report(r.Message);
                                return r;
                            }

                            InstallerLogger.Warn("InstallAspNetCoreRuntimeAsync: downloaded installer does not match the hash from release metadata.");
                            progress?.Report("Downloaded installer does not match the hash from release metadata.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    InstallerLogger.Warn("InstallAspNetCoreRuntimeAsync: offline fallback failed: " + ex.Message);
                    progress?.Report("Offline fallback failed: " + ex.Message);
                }

                // Returned after every winget id and the offline path have failed; the result
                // carries only a message.
                var failMsg = "Installation failed. Please install ASP.NET Core 10 Runtime manually from https://dotnet.microsoft.com/download/dotnet/10.0";
                progress?.Report(failMsg);
                return new PrerequisiteInstallResult { Message = failMsg };
            }

            /// <summary>
            /// Scans the releases in metadata order and returns the first aspnetcore-runtime file
            /// whose rid is exactly "win-x64" and whose name ends in ".exe". No version prefix is
            /// applied, so the first release listed that has such a file decides the result. A
            /// missing "releases" property, a missing match or any error gives null.
            /// </summary>
            private static async Task<string?> FindAspNetCore10OfflineInstallerUrlAsync(IProgress<string>? progress)
            {
                const string metadataUrl = "https://dotnetcli.blob.core.windows.net/dotnet/release-metadata/10.0/releases.json";

                try
                {
                    // Each call creates its own client with a 30-second limit on the whole
                    // request.
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    var json = await client.GetStringAsync(metadataUrl).ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    if (!root.TryGetProperty("releases", out var releases)) return null;

                    foreach (var release in releases.EnumerateArray())
                    {
                        // Releases without an aspnetcore-runtime object or a files array are
                        // skipped rather than ending the search.
                        if (!release.TryGetProperty("aspnetcore-runtime", out var sdk)) continue;
                        if (!sdk.TryGetProperty("files", out var files)) continue;

                        foreach (var file in files.EnumerateArray())
                        {
                            var rid = file.TryGetProperty("rid", out var r) ? r.GetString() : null;
                            var name = file.TryGetProperty("name", out var n) ? n.GetString() : null;
                            var url = file.TryGetProperty("url", out var u) ? u.GetString() : null;

                            // The rid comparison is ordinal and case-sensitive, while the ".exe"
                            // check on the name ignores case.
                            if (rid == "win-x64" && name is not null && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(url))
                            {
                                InstallerLogger.Info($"FindAspNetCore10OfflineInstallerUrlAsync: found {url}");
                                return url;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    InstallerLogger.Warn("FindAspNetCore10OfflineInstallerUrlAsync failed: " + ex.Message);
                    progress?.Report("Could not fetch ASP.NET Core release metadata: " + ex.Message);
                }

                return null;
            }

            /// <summary>
            /// Checks the locally installed Windows App SDK runtime version.
            /// Returns true when an installed runtime package is at least
            /// <paramref name="minVersion"/> (1.8 by default).
            /// </summary>
            public static async Task<bool> IsWindowsAppSdkVersionOrGreaterInstalledAsync(Version? minVersion = null)
            {
                // The default is 1.8. Any installed package whose name matches *appruntime* and
                // whose package version stands for at least this release satisfies the check,
                // whatever its architecture.
                minVersion ??= new Version(1, 8);
                // The command prints the Version property of each AppX package whose name matches
                // the wildcard, one version per line.
                var psCommand = "Get-AppxPackage *appruntime* | Select-Object -ExpandProperty Version";
                // The process runs without a window and with both streams redirected, so the
                // output can be read below.
                var psStartInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell",
                    Arguments = "-Command \"" + psCommand + "\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = new System.Diagnostics.Process
                {
                    StartInfo = psStartInfo,
                    EnableRaisingEvents = false
                };

                // This method has no catch of its own, so a failure to start PowerShell reaches
                // the caller as an exception.
                process.Start();

                string output;
                // Standard output is read to the end first and standard error after it. The error
                // text is captured, but the decision below uses only the output.
                using (var outputReader = process.StandardOutput)
                    output = await outputReader.ReadToEndAsync();
                string error;
                using (var outputReader = process.StandardError)
                    error = await outputReader.ReadToEndAsync();

                // The wait comes after both streams have been read to the end, so the process has
                // already closed its output by this point.
                await process.WaitForExitAsync();

                // Could parse error, but for detection, just check output
                foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
                {
                    // Lines that do not parse as a Version, such as blank lines or PowerShell
                    // messages, are ignored. With no package at all the output is empty and the
                    // result is false.
                    // Package versions carry the SDK's minor release in thousands (1.8 ships as
                    // 8000.x), so 8000.616.304.0 reads as 1.8.
                    if (System.Version.TryParse(line, out var v) && new Version(1, v.Major / 1000) >= minVersion)
                        return true;
                }
                // Reached when no line qualifies. For example, with the default minimum, a single
                // package version 7000.x reads as 1.7, which is below 1.8.
                return false;
            }

            /// <summary>
            /// The winget ids are fixed to the 10 desktop runtime. The version argument is used
            /// only as the release-version prefix in the metadata lookup, where for example "10.0."
            /// matches release "10.0.2".
            /// </summary>
            public static async Task<PrerequisiteInstallResult> InstallDotnetRuntimeAsync(string version, IProgress<string>? progress = null, bool advancedMode = false)
            {
                // Prefer winget to install the Desktop Runtime for .NET; try a few known package ids.
                var packageIds = new[] { "Microsoft.DotNet.DesktopRuntime.10", "Microsoft.DotNet.DesktopRuntime.10.0", "windowsdesktop-runtime-10.0" };

                // Ids are tried in order; the first result with IsSuccessful set ends the method.
                foreach (var id in packageIds)
                {
                    try
                    {
                        InstallerLogger.Info("InstallDotnetRuntimeAsync: attempting winget install for package id: " + id + " (source: winget)");
                        progress?.Report("Trying winget package id: " + id);
                        var res = await UpdaterService.RunWingetPrerequisiteAsync(id, "winget", advancedMode).ConfigureAwait(false);
                        if (res.IsSuccessful)
                        {
                            progress?.Report(res.Message);
                            return res;
                        }

                        // If winget ran but returned a failure, try the next id
                        progress?.Report("Package id " + id + " did not succeed: " + res.Message);
                    }
                    catch (Exception ex)
                    {
                        InstallerLogger.Warn("InstallDotnetRuntimeAsync: winget attempt for " + id + " failed: " + ex.Message);
                        // continue to next id
                    }
                }

                // All winget attempts failed — fall back to downloading the official offline installer.
                InstallerLogger.Info("InstallDotnetRuntimeAsync: all known winget package ids failed; falling back to offline installer download.");
                progress?.Report("All known winget package ids failed; attempting offline installer download...");

                try
                {
                    // Looks up a Windows desktop runtime x64 installer for the given prefix; null
                    // covers both a failed metadata request and the absence of a matching file.
                    var url = await FindDotnet10OfflineInstallerUrlAsync(version, progress).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(url))
                    {
                        progress?.Report("Found offline installer URL: " + url);
                        // Same temp naming as the ASP.NET Core path: the last URL segment inside
                        // the temp folder, overwritten if it already exists.
                        var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(new Uri(url).LocalPath));
                        var dl = await DownloadFileAsync(new Uri(url), tmp, progress).ConfigureAwait(false);
                        if (dl)
                        {
                            // The hash comes from a separate metadata download and is matched by
                            // exact URL, so it belongs to the file that was just downloaded.
                            var expectedHash = await FindInstallerHashAsync(url).ConfigureAwait(false);
                            // Opened after the download stream has been disposed, so the file is
                            // fully written before it is hashed.
                            using var installerStream = System.IO.File.Open(tmp, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                            if (InstallerHashMatches(installerStream, expectedHash))
                            {
                                progress?.Report("Launching .NET offline installer...");
                                // Use /install (not /quiet) so the installer shows its own UI and a completion dialog.
                                var r = await UpdaterService.RunPrerequisiteInstallerAsync(tmp, "/install", advancedMode).ConfigureAwait(false);
                                progress?.Report(r.Message);
                                return r;
                            }

                            InstallerLogger.Warn("InstallDotnetRuntimeAsync: downloaded installer does not match the hash from release metadata.");
                            progress?.Report("Downloaded installer does not match the hash from release metadata.");
                        }
                    }
                    else
                    {
                        // Only this branch points the user to manual download before the final
                        // message; download and hash failures reach the final message without it.
                        InstallerLogger.Warn("InstallDotnetRuntimeAsync: could not find offline installer URL from release metadata.");
                        progress?.Report("Could not find offline installer URL from release metadata. Please visit https://dotnet.microsoft.com/download/dotnet/10.0 to download manually.");
                    }
                }
                catch (Exception ex)
                {
                    InstallerLogger.Warn("InstallDotnetRuntimeAsync: discovering offline installer URL failed: " + ex.Message);
                    progress?.Report("Discovering offline installer URL failed: " + ex.Message);
                }

                // Reached after a missing URL, a failed download, a hash mismatch or an exception,
                // all with the same returned message.
                progress?.Report("No offline installer available via metadata. Please install .NET manually from https://dotnet.microsoft.com/download/dotnet/10.0");
                return new PrerequisiteInstallResult { Message = "Installation failed. Please install .NET 10 manually from https://dotnet.microsoft.com/download/dotnet/10.0" };
            }

            /// <summary>
            /// Tries to install the Windows App Runtime 1.8 via winget using the known package ids.
            /// No fallback to older runtimes is attempted.
            /// </summary>
            public static Task<PrerequisiteInstallResult> InstallWindowsAppSdkAsync(IProgress<string>? progress = null, bool advancedMode = false)
            {
                // Only winget is used for the Windows App Runtime; the versioned ids come first
                // and the unversioned id last.
                return InstallWindowsAppSdkAsyncInternal(new[] { "Microsoft.WindowsAppRuntime.1.8", "Microsoft.WindowsAppRuntime.1.8.0", "Microsoft.WindowsAppRuntime" }, progress, advancedMode);
            }

            /// <summary>
            /// Tries each id in order and returns the first result with IsSuccessful set.
            /// Exceptions are logged and the next id is tried. With all ids exhausted it returns a
            /// failure result without any download fallback.
            /// </summary>
            private static async Task<PrerequisiteInstallResult> InstallWindowsAppSdkAsyncInternal(string[] packageIds, IProgress<string>? progress = null, bool advancedMode = false)
            {
                foreach (var id in packageIds)
                {
                    try
                    {
                        InstallerLogger.Info("InstallWindowsAppSdkAsyncInternal: attempting winget install for Windows App Runtime package id: " + id + " (source: winget)");
                        progress?.Report("Trying winget package id: " + id);
                        var res = await UpdaterService.RunWingetPrerequisiteAsync(id, "winget", advancedMode).ConfigureAwait(false);
                        if (res.IsSuccessful)
                        {
                            progress?.Report(res.Message);
                            return res;
                        }

                        progress?.Report("Package id " + id + " did not succeed: " + res.Message);
                    }
                    catch (Exception ex)
                    {
                        InstallerLogger.Warn("InstallWindowsAppSdkAsyncInternal: winget attempt for " + id + " failed: " + ex.Message);
                    }
                }

                InstallerLogger.Warn("InstallWindowsAppSdkAsyncInternal: Windows App Runtime 1.8 installation attempts failed. No fallback to older runtimes will be attempted.");
                progress?.Report("Windows App Runtime 1.8 installation attempts failed. Please install Windows App Runtime 1.8 manually or via the Microsoft Store.");

                return new PrerequisiteInstallResult { Message = "Installation failed. Please install Windows App Runtime 1.8 manually or via the Microsoft Store." };
            }

            /// <summary>
            /// Fetches the release metadata and searches the whole document for an entry whose url
            /// equals the given URL. Any network or parse failure is logged and gives null, which
            /// stops the installer from running.
            /// </summary>
            private static async Task<string?> FindInstallerHashAsync(string url)
            {
                const string metadataUrl = "https://dotnetcli.blob.core.windows.net/dotnet/release-metadata/10.0/releases.json";

                try
                {
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    var json = await client.GetStringAsync(metadataUrl).ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(json);
                    return FindHashForUrl(doc.RootElement, url);
                }
                catch (Exception ex)
                {
                    InstallerLogger.Warn("FindInstallerHashAsync failed: " + ex.Message);
                    return null;
                }
            }

            /// <summary>
            /// Depth-first search that returns the first match in document order. An object matches
            /// when it has a string "url" equal to the target, compared case-sensitively, and a
            /// string "hash". Otherwise every property value or array item is searched in turn. For
            /// example, {"files":[{"url":U,"hash":H}]} yields H for U. Strings, numbers and other
            /// values end the search along that branch.
            /// </summary>
            private static string? FindHashForUrl(JsonElement element, string url)
            {
                if (element.ValueKind == JsonValueKind.Object)
                {
                    if (element.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String && string.Equals(u.GetString(), url, StringComparison.Ordinal)
                        && element.TryGetProperty("hash", out var h) && h.ValueKind == JsonValueKind.String)
                    {
                        return h.GetString();
                    }

                    foreach (var property in element.EnumerateObject())
                    {
                        var found = FindHashForUrl(property.Value, url);
                        if (found is not null) return found;
                    }
                }
                else if (element.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in element.EnumerateArray())
                    {
                        var found = FindHashForUrl(item, url);
                        if (found is not null) return found;
                    }
                }

                return null;
            }

            /// <summary>
            /// Hashes the stream from its current position to the end and compares the uppercase
            /// hex digest, 128 characters for SHA-512, with the trimmed expected value, ignoring
            /// case. A null or empty expected hash always fails, so an installer without a
            /// published hash is never accepted.
            /// </summary>
            private static bool InstallerHashMatches(System.IO.Stream stream, string? expectedSha512)
            {
                if (string.IsNullOrEmpty(expectedSha512)) return false;
                var actual = Convert.ToHexString(SHA512.HashData(stream));
                return string.Equals(actual, expectedSha512.Trim(), StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Requests with ResponseHeadersRead so that the body is streamed to disk in 81920-byte
            /// chunks rather than buffered in memory. Returns true only when the whole body has
            /// been copied; a non-success status or any exception gives false.
            /// </summary>
            private static async Task<bool> DownloadFileAsync(Uri uri, string destinationPath, IProgress<string>? progress = null)
            {
                try
                {
                    using var client = new HttpClient();
                    using var resp = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        InstallerLogger.Warn($"Download failed: {uri} returned {resp.StatusCode}");
                        return false;
                    }

                    // Null when the server sends no Content-Length, in which case progress reports
                    // bytes only.
                    var total = resp.Content.Headers.ContentLength;
                    using var content = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    // FileMode.Create truncates any existing file at the destination, and
                    // FileShare.None keeps other openers out while it is written.
                    using var fs = new System.IO.FileStream(destinationPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);

                    var buffer = new byte[81920];
                    long totalRead = 0;
                    int read;
                    while ((read = await content.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await fs.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        totalRead += read;
                        if (total.HasValue)
                        {
                            // The product is computed in long before division, so large files do
                            // not overflow. For example, 40,960,000 of 81,920,000 bytes gives 50.
                            // A report is sent for every chunk, not only when the percentage
                            // changes.
                            var pct = (int)((totalRead * 100) / total.Value);
                            progress?.Report($"Downloading: {pct}% ({totalRead} / {total.Value} bytes)");
                        }
                        else
                        {
                            progress?.Report($"Downloading: {totalRead} bytes");
                        }
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    InstallerLogger.Warn("DownloadFileAsync failed: " + ex.Message);
                    return false;
                }
            }

            /// <summary>
            /// The tuple distinguishes three outcomes. On a normal exit it carries the exit code
            /// and TimedOut false. On timeout the exit code is null and TimedOut true, with the
            /// output captured so far. On a start failure or exception the exit code is null and
            /// TimedOut false. For example, a missing executable makes Start throw; the outer catch
            /// handles it and returns empty strings.
            /// </summary>
            private static async Task<(int? ExitCode, string StandardOutput, string StandardError, bool TimedOut)> ExecuteProcessCaptureAsync(string fileName, string arguments, TimeSpan timeout)
            {
                try
                {
                    var startInfo = new System.Diagnostics.ProcessStartInfo(fileName, arguments)
                    {
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        StandardOutputEncoding = Encoding.UTF8,
                        StandardErrorEncoding = Encoding.UTF8
                    };

                    using var proc = new System.Diagnostics.Process();
                    proc.StartInfo = startInfo;

                    var stdout = new StringBuilder();
                    var stderr = new StringBuilder();

                    // RunContinuationsAsynchronously stops the awaiting code from running inline
                    // inside the Exited or cancellation callback.
                    var tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

                    // Empty lines are dropped, and each kept line gets a newline appended, which
                    // the parsers later split on.
                    proc.OutputDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) stdout.AppendLine(e.Data); };
                    proc.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) stderr.AppendLine(e.Data); };
                    proc.EnableRaisingEvents = true;
                    // Exited is subscribed and EnableRaisingEvents set before Start, so a process
                    // that exits immediately still completes the task. Reading ExitCode is wrapped
                    // because it can throw.
                    proc.Exited += (s, e) => { try { tcs.TrySetResult(proc.ExitCode); } catch { } };

                    // A false return means no new process was started; it yields a null exit code
                    // with TimedOut false.
                    if (!proc.Start())
                    {
                        return (null, string.Empty, string.Empty, false);
                    }

                    // Asynchronous line reading can only begin once the process has started, and
                    // it must begin for the data events to fire.
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();

                    using var cts = new CancellationTokenSource();
                    // The timer starts after the process has started, so start-up time before this
                    // point is not counted against the limit.
                    cts.CancelAfter(timeout);

                    try
                    {
                        // On timeout the whole process tree is killed and the task is cancelled,
                        // which makes the await throw TaskCanceledException. If the exit has
                        // already set the result, TrySetCanceled has no effect and the normal path
                        // returns.
                        using var ctsReg = cts.Token.Register(() =>
                        {
                            try
                            {
                                if (!proc.HasExited)
                                {
                                    proc.Kill(entireProcessTree: true);
                                }
                            }
                            catch
                            {
                            }

                            tcs.TrySetCanceled();
                        });

                        // The output builders are read only after the exit code arrives and the
                        // parameterless WaitForExit has drained the redirected streams, since lines
                        // can still be delivered after Exited.
                        var exitCode = await tcs.Task.ConfigureAwait(false);
                        proc.WaitForExit();
                        var outStr = stdout.ToString();
                        var errStr = stderr.ToString();
                        return (exitCode, outStr, errStr, false);
                    }
                    catch (TaskCanceledException)
                    {
                        try
                        {
                            if (!proc.HasExited)
                            {
                                proc.Kill(entireProcessTree: true);
                            }
                        }
                        catch
                        {
                        }

                        var outStr = stdout.ToString();
                        var errStr = stderr.ToString();
                        return (null, outStr, errStr, true);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            if (!proc.HasExited)
                            {
                                proc.Kill(entireProcessTree: true);
                            }
                        }
                        catch
                        {
                        }

                        InstallerLogger.Error("ExecuteProcessCaptureAsync failed", ex);
                        var outStr = stdout.ToString();
                        var errStr = stderr.ToString();
                        return (null, outStr, errStr, false);
                    }
                }
                catch (Exception ex)
                {
                    InstallerLogger.Error("ExecuteProcessCaptureAsync outer failed", ex);
                    return (null, string.Empty, string.Empty, false);
                }
            }

            /// <summary>
            /// The "windowsdesktop" files are searched before the release-level "files" array. Within
            /// each, the first name containing both "windowsdesktop-runtime" and "x64" wins.
            /// Releases are taken in metadata order, so the first release matching the prefix
            /// decides the result.
            /// </summary>
            private static async Task<string?> FindDotnet10OfflineInstallerUrlAsync(string versionPrefix, IProgress<string>? progress = null)
            {
                // Releases are scanned in metadata order and skipped unless their release-version
                // starts with the prefix. For each matching release, the windowsdesktop files are
                // searched first and the release-level files second; if neither holds a matching
                // name, the scan moves on to the next release.
                const string metadataUrl = "https://dotnetcli.blob.core.windows.net/dotnet/release-metadata/10.0/releases.json";

                try
                {
                    progress?.Report("Querying dotnet release metadata...");
                    using var client = new HttpClient();
                    // No timeout is set on this client, so the default HttpClient limit of 100
                    // seconds applies to the request.
                    using var resp = await client.GetAsync(metadataUrl).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        InstallerLogger.Warn($"Failed to fetch release metadata: {resp.StatusCode}");
                        return null;
                    }

                    using var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    // Parsing straight from the response stream avoids building the whole JSON
                    // text as one string first.
                    using var doc = await System.Text.Json.JsonDocument.ParseAsync(stream).ConfigureAwait(false);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("releases", out var releases) && releases.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var rel in releases.EnumerateArray())
                        {
                            if (rel.TryGetProperty("release-version", out var rv))
                            {
                                var relVersion = rv.GetString();
                                // A release without release-version is skipped entirely, and the
                                // prefix check ignores case.
                                if (relVersion is null || !relVersion.StartsWith(versionPrefix, StringComparison.OrdinalIgnoreCase)) continue;

                                // The windowsdesktop object is checked before the release-level
                                // list, so a match there wins even when the release-level files
                                // also hold one.
                                if (rel.TryGetProperty("windowsdesktop", out var runtime) && runtime.ValueKind == System.Text.Json.JsonValueKind.Object)
                                {
                                    if (runtime.TryGetProperty("files", out var rfiles) && rfiles.ValueKind == System.Text.Json.JsonValueKind.Array)
                                    {
                                        foreach (var f in rfiles.EnumerateArray())
                                        {
                                            if (f.TryGetProperty("name", out var nameEl) && f.TryGetProperty("url", out var urlEl))
                                            {
                                                var name = nameEl.GetString();
                                                var urlp = urlEl.GetString();
                                                // A name qualifies if it contains both
                                                // "windowsdesktop-runtime" and "x64" anywhere,
                                                // ignoring case, so the first such entry in list
                                                // order is returned whatever its file type.
                                                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(urlp) && name.IndexOf("windowsdesktop-runtime", StringComparison.OrdinalIgnoreCase) >= 0 && name.IndexOf("x64", StringComparison.OrdinalIgnoreCase) >= 0)
                                                {
                                                    return urlp;
                                                }
                                            }
                                        }
                                    }
                                }

                                // Searched only when the windowsdesktop files produced no match
                                // for this release.
                                if (rel.TryGetProperty("files", out var files) && files.ValueKind == System.Text.Json.JsonValueKind.Array)
                                {
                                    foreach (var f in files.EnumerateArray())
                                    {
                                        if (f.TryGetProperty("name", out var nameEl) && f.TryGetProperty("url", out var urlEl))
                                        {
                                            var name = nameEl.GetString();
                                            var urlp = urlEl.GetString();
                                            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(urlp) && name.IndexOf("windowsdesktop-runtime", StringComparison.OrdinalIgnoreCase) >= 0 && name.IndexOf("x64", StringComparison.OrdinalIgnoreCase) >= 0)
                                            {
                                                return urlp;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A network, parse or JSON shape error is logged and gives null, the same
                    // result as finding no match.
                    InstallerLogger.Warn($"FindDotnet10OfflineInstallerUrlAsync failed: {ex.Message}");
                }

                return null;
            }

            /// <summary>
            /// Public wrapper for tests and diagnostics to query the release metadata for a
            /// .NET Desktop Runtime x64 installer URL matching a version prefix like "10.0.".
            /// </summary>
            public static Task<string?> GetDotnetRuntimeDownloadUrlAsync(string versionPrefix, IProgress<string>? progress = null)
                => FindDotnet10OfflineInstallerUrlAsync(versionPrefix, progress);
        }
}
