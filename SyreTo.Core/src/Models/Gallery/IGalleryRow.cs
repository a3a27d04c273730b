namespace SyreTo.Core.Models.Gallery;

/// <summary>
/// One row of the flat gallery stream: a <see cref="GroupHeaderRow"/> or an <see cref="ImageTileRow"/>.
/// </summary>
public interface IGalleryRow
{
}
