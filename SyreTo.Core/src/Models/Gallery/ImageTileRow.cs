using SyreTo.Core.Models;
using SyreTo.Core.Models.Gallery;

namespace SyreTo.Core.Models.Gallery;

/// <summary>
/// An individual image tile row in the flat gallery projection.
/// </summary>
public sealed record ImageTileRow(
    ImageSummaryDto Image,
    int FlatIndex) : IGalleryRow;
