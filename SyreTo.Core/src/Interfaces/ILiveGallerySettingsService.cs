using SyreTo.Core.Configuration;
using SyreTo.Core.Services;

namespace SyreTo.Core.Interfaces
{
    /// <summary>
    /// Application settings service: legacy format and app-specific paths.
    /// Gallery maintenance/feature flags: <see cref="IGallerySettingsService"/>.
    /// </summary>
    public interface ILiveGallerySettingsService
    {
        /// <summary>Gets the last loaded or saved settings.</summary>
        LiveGallerySettings CurrentSettings { get; }

        /// <summary>Converts options to runtime tuning.</summary>
        GalleryTuningConfiguration GetGalleryTuningConfiguration();

        /// <summary>
        /// Occurs after settings are saved or loaded.
        /// </summary>
        event EventHandler SettingsChanged;

        /// <summary>Returns true if the settings file exists on disk.</summary>
        bool SettingsFileExists();

        /// <summary>Loads settings from disk asynchronously.</summary>
        Task LoadAsync();

        /// <summary>Legacy: loads settings asynchronously (same as <see cref="LoadAsync"/>).</summary>
        Task<LiveGallerySettings> LoadSettingsAsync();

        /// <summary>Saves settings to disk asynchronously.</summary>
        Task SaveAsync();

        /// <summary>Legacy: saves <paramref name="settings"/> asynchronously.</summary>
        Task SaveSettingsAsync(LiveGallerySettings settings);

        /// <summary>
        /// Static interface members are not implemented by instances; callers reach these through
        /// the interface name.
        /// </summary>
        static string GetSettingsFilePath()
        {
            // Always returns an empty string here, whatever implementation is registered.
            return string.Empty;
        }

        /// <summary>
        /// Checks if the application is in first-time setup mode.
        /// </summary>
        static bool IsSetupMode()
        {
            // Only this static member forwards to the concrete LiveGallerySettingsService; the
            // others do not touch disk.
            return LiveGallerySettingsService.IsSetupMode();
        }

        static LiveGallerySettings LoadSettingsFromDisk()
        {
            // Always returns null, so callers must handle a null result.
            return null;
        }

        /// <summary>
        /// Always a no-op: nothing is written.
        /// </summary>
        static void SaveSettingsToDisk(LiveGallerySettings settings) { }
    }
}
