namespace SyreTo.Core.Interfaces;

/// <summary>Tells the database migration step which settings file to hand the migration manager.</summary>
public interface IMigrationSettingsPathProvider
{
    string GetSettingsFilePath();
}
