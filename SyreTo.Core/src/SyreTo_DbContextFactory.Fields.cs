using SyreTo.Core.Configuration;

namespace SyreTo.Core;

/// <summary>State of the factory: the settings it was built with and the database file they point at.</summary>
public partial class SyreTo_DbContextFactory
{
    private readonly LiveGallerySettings _settings;

    /// <summary>Absolute path of SyreTo.db inside the settings' data folder.</summary>
    public string DBDirectoryAndFileName { get; }
}
