/*
 * Loads license data from a license.lic JSON file next to the settings file, falls back to a
 * built-in free license, and caches the result for the life of the instance. GetLicenseAsync first
 * checks the cache, then any load already in progress, then runs the first load under a semaphore.
 * Every public and interface load method delegates to it.
 */
using SyreTo.Core.Helpers;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SyreTo.Core.Services;

/// <summary>
/// Service for loading and managing license information.
/// Provides interfaces for testability and DI container resolution.
/// </summary>
public class LicenseService : ILicenseService
{
    private readonly SemaphoreSlim licenseSemaphore = new(1, 1);
    /// <summary>
    /// A shared load task, so concurrent callers await a single file read instead of each starting
    /// their own.
    /// </summary>
    private Task<LicenseInfo?>? licenseTask;
    private LicenseInfo? cachedLicense;

    public async Task<LicenseInfo> GetLicenseAsync()
    {
        LicenseInfo? cached = cachedLicense;
        if (cached != null)
        {
            return cached;
        }

        // A caller arriving while a load runs awaits that load without taking the semaphore.
        Task<LicenseInfo?>? inFlightTask = licenseTask;
        if (inFlightTask != null)
        {
            return await inFlightTask.ConfigureAwait(false);
        }

        await licenseSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again after acquiring the semaphore, because a caller that waited may find
            // the cache already filled.
            if (cachedLicense != null)
            {
                return cachedLicense;
            }

            // ??= reuses a task that has already started. File and parsing errors are caught
            // inside LoadLicenseCoreAsync, so the task resolves to the free default instead of
            // faulting.
            licenseTask ??= LoadLicenseCoreAsync();
            LicenseInfo loaded = await licenseTask.ConfigureAwait(false);
            cachedLicense = loaded;
            return loaded;
        }
        finally
        {
            licenseSemaphore.Release();
        }
    }

    async Task<LicenseInfo> ILicenseService.LoadLicenseAsync()
    {
        return await GetLicenseAsync().ConfigureAwait(false);
    }

    async Task<LicenseInfo> ILicenseService.LoadLicenceAsync()
    {
        return await GetLicenseAsync().ConfigureAwait(false);
    }

    [Obsolete("Use ILicenseService.LoadLicenceAsync() for consistent spelling.")]
    public async Task<LicenseInfo> LoadLicenseAsync()
    {
        return await GetLicenseAsync().ConfigureAwait(false);
    }

    public async Task<LicenseInfo> LoadLicenceAsync()
    {
        return await GetLicenseAsync().ConfigureAwait(false);
    }

    private async Task<LicenseInfo> LoadLicenseCoreAsync()
    {
        LicenseInfo? license = null;
        try
        {
            string licPath = GetLicenseFilePath();
            // A missing file is not treated as an error; license stays null, so the free default
            // applies.
            if (File.Exists(licPath))
            {
                string licJson = await File.ReadAllTextAsync(licPath).ConfigureAwait(false);
                // Malformed JSON throws and is logged below, while a JSON null literal returns
                // null; both end in the free default.
                LicenseInfo? loadedLic = JsonSerializer.Deserialize<LicenseInfo>(licJson);
                if (loadedLic != null)
                {
                    license = loadedLic;
                }
            }
        }
        catch (Exception ex)
        {
            LiveGalleryLogger.Instance?.LogWarning($"License load failed; using default free license. {ex.Message}");
        }

        license ??= GetDefaultFreeLicense();

        return license;
    }

    public static string GetLicenseFilePath()
    {
        // If the settings path has no directory part, the application base directory is used
        // instead.
        string? appDataDir = Path.GetDirectoryName(LiveGallerySettingsService.GetSettingsFilePath());
        if (string.IsNullOrWhiteSpace(appDataDir))
        {
            appDataDir = AppContext.BaseDirectory;
        }

        return Path.Combine(appDataDir, "license.lic");
    }

    /// <summary>
    /// The free tier never expires, allows 5000 images and supports only the free-only extensions.
    /// Each call builds a new instance and a new list.
    /// </summary>
    public static LicenseInfo GetDefaultFreeLicenseStatic() => new()
    {
        LicenseType = "Free",
        Expiry = DateTime.MaxValue,
        ImageLimit = 5000,
        SupportedFormats = ImageFormatHelper.SupportedImageExtensions_FreeOnly.ToList()
    };

    public LicenseInfo GetDefaultFreeLicense() => GetDefaultFreeLicenseStatic();
}
