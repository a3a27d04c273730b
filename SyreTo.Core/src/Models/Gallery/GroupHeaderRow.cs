using SyreTo.Core.Models.Gallery;

namespace SyreTo.Core.Models.Gallery;

/// <summary>
/// Group header/divider row for section headers in the gallery.
/// </summary>
public sealed record GroupHeaderRow(
    string Key,
    string DisplayName,
    int ImageCount,
    int ThumbnailCount) : IGalleryRow;
