/*
 * Wraps one image model for a single-image detail view. The constructor copies its metadata items
 * into a case-insensitive frozen lookup, then computes the display properties once from that
 * lookup and from model extension methods, so later reads are plain gets. Identity and thumbnail
 * properties still read through to the model on each access. Metadata items are also regrouped
 * into categories using a static attribute-to-group map built once from the model's default group
 * definitions.
 */
using System.Collections.Frozen;
using SyreTo.Core.Models;
using SyreTo.Winui3.Extensions;

namespace SyreTo.Winui3.ViewModels;

/// <summary>
/// Thin presentation wrapper over an <see cref="ImageModel"/> for a single-image property view.
/// Exposes direct property delegates — no intermediate tuples or projection dictionaries.
/// </summary>
public sealed class PhotoDetailPresenter
{
    private readonly ImageModel _model;

    private readonly FrozenDictionary<string, string> _metadataLookup;

    // Pre-built, immutable group lookup for metadata categorization. Built once per type.
    private static readonly FrozenDictionary<string, string> GroupLookup = BuildGroupLookup();

    // ───────────────────────────── identity ─────────────────────────────
    public int Id => _model.Id;

    public string FilePath => _model.FilePath;

    public string Title => _model.Title;

    // ───────────────────────────── delegates ─────────────────────────────
    public bool HasThumbnail => _model.HasThumbnail;

    public string? ThumbnailPath => _model.PrimaryThumbnail_FileNameAndPath;

    public string CameraModel { get; }

    public string Resolution { get; }

    public string FileSizeFormatted { get; }

    public string DateTaken { get; }

    public string Iso { get; }

    public Uri? GoogleMapsUri { get; }

    public bool HasGpsCoordinates { get; }

    public ILookup<string, ImageMetadataItemModel> MetadataGrouped { get; }

    // ───────────────────────────── ctor ─────────────────────────────

    public PhotoDetailPresenter(ImageModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        _model = model;

        // Direct lookup dictionary built once for O(1) attribute access.
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in model.MetadataItems)
        {
            // TryAdd keeps the first value seen for a key, so later items whose key matches apart
            // from case are ignored here; null values are stored as empty strings.
            lookup.TryAdd(item.Key, item.Value ?? string.Empty);
        }
        _metadataLookup = lookup.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

        // ── simple delegates ──
        CameraModel = GetAttribute("Model");
        FileSizeFormatted = model.GetFileSizeFormatted();
        // Must run after _metadataLookup is assigned, because ComputeDateTaken and GetAttribute
        // both read it.
        DateTaken = ComputeDateTaken();
        Iso = GetAttribute("ISO Speed Ratings");

        // ── resolution ──
        Resolution = model.GetResolution();

        // ── GPS ──
        GoogleMapsUri = model.GetGoogleMapsUri(null, null);
        // GPS presence rests only on whether a Maps URI could be built from the model.
        HasGpsCoordinates = GoogleMapsUri != null;

        // ── metadata groups ──
        MetadataGrouped = BuildMetadataGroups();
    }

    // ───────────────────────────── helpers ─────────────────────────────

    private string GetAttribute(string key)
        => _metadataLookup.TryGetValue(key, out var value) ? value : string.Empty;

    /// <summary>
    /// Tries "Date/Time Original", then "Date/Time", skipping empty values. It then falls back to
    /// the model's creation date, formatted as year-month-day with 24-hour time, unless that date
    /// is DateTime.MinValue. Otherwise it returns "Unknown".
    /// </summary>
    private string ComputeDateTaken()
    {
        // Try metadata first.
        if (_metadataLookup.TryGetValue("Date/Time Original", out var taken) &&
            !string.IsNullOrEmpty(taken))
            return taken;
        if (_metadataLookup.TryGetValue("Date/Time", out var generic) &&
            !string.IsNullOrEmpty(generic))
            return generic;

        // Fallback to dedicated columns if not found in metadata.
        if (_model.DateImageCreated != DateTime.MinValue)
            return _model.DateImageCreated.ToString("yyyy-MM-dd HH:mm:ss");

        return "Unknown";
    }

    /// <summary>
    /// Every metadata item is copied with its category, including keys that the flat lookup skipped
    /// as duplicates. Groups are keyed case-insensitively, so names differing only in case share
    /// one group.
    /// </summary>
    private ILookup<string, ImageMetadataItemModel> BuildMetadataGroups()
    {
        // Unknown attributes fall back to the "Other" group.
        var groupedItems =
            from mi in _model.MetadataItems
            let categoryName = GroupLookup.GetValueOrDefault(mi.Key, "Other")
            select new ImageMetadataItemModel
            {
                Group = categoryName,
                Key = mi.Key,
                Value = mi.Value
            };

        return groupedItems.ToLookup(m => m.Group, StringComparer.OrdinalIgnoreCase);
    }

    private static FrozenDictionary<string, string> BuildGroupLookup()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in ImageModel.DefaultMetadataGroupDefinitions)
        {
            foreach (var attributeName in definition.Value)
            {
                // When an attribute appears in several definitions, the first definition
                // enumerated decides its group.
                map.TryAdd(attributeName, definition.Key);
            }
        }
        return map.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }
}
