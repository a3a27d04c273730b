/*
 * Supplies the migration settings path by returning the gallery settings file path unchanged.
 */
using SyreTo.Core.Interfaces;

namespace SyreTo.Core.Services;

public sealed class DefaultMigrationSettingsPathProvider : IMigrationSettingsPathProvider
{
    public string GetSettingsFilePath()
    {
        return LiveGallerySettingsService.GetSettingsFilePath();
    }
}
