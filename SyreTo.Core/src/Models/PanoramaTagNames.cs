/*
 * Names the panorama tags and collects them in one set for lookup.
 */
namespace SyreTo.Core.Models;

public static class PanoramaTagNames
{
    public const string Panorama = "PhotoPanorama";
    public const string UltraPanorama = "PhotoUltraPanorama";
    public const string VerticalPanorama = "PhotoVerticalPanorama";

    /// <summary>
    /// The backing HashSet compares ordinally while ignoring case, so "photopanorama" and
    /// "PhotoPanorama" count as one member.
    /// </summary>
    public static IReadOnlyCollection<string> All { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        Panorama,
        UltraPanorama,
        VerticalPanorama
    };
}
