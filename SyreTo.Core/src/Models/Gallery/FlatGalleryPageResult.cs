/*
 * Pairs a read-only list of gallery rows with a total row count.
 */
using SyreTo.Core.Models.Gallery;

namespace SyreTo.Core.Models.Gallery;

/// <summary>
/// Rows may mix GroupHeaderRow and ImageTileRow entries, since both implement IGalleryRow.
/// </summary>
public sealed record FlatGalleryPageResult(
    IReadOnlyList<IGalleryRow> Rows,
    int TotalRowCount);
