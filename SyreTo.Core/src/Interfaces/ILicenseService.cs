using SyreTo.Core.Models;

namespace SyreTo.Core.Interfaces;

/// <summary>
/// Reads the installed licence (license.lic beside the settings file) or the default free licence.
/// </summary>
public interface ILicenseService
{
    Task<LicenseInfo> GetLicenseAsync();
    Task<LicenseInfo> LoadLicenseAsync();
    Task<LicenseInfo> LoadLicenceAsync();
    LicenseInfo GetDefaultFreeLicense();
}
