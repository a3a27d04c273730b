/*
 * Describes a license by its type, expiry, image limit and supported formats.
 */
using System;
using System.Collections.Generic;

namespace SyreTo.Core.Models;

public class LicenseInfo
{
    public string? LicenseType { get; set; }
    public DateTime Expiry { get; set; }
    public int ImageLimit { get; set; }
    public List<string>? SupportedFormats { get; set; }
    /// <summary>
    /// DateTime comparison uses ticks only, so Expiry is read as UTC whatever its Kind is.
    /// </summary>
    public bool IsExpired => DateTime.UtcNow > Expiry;
}
