/*
 * Builds a stable string key for a gallery row. Image rows with a positive image Id get a key from
 * that Id, so the key survives index shifts. Any other row gets a key from its current row index
 * instead.
 */
using SyreTo.Core.Models.Gallery;

namespace SyreTo.Winui3.Services.Display;

internal readonly record struct GalleryRowIdentity(
    string Key,
    GalleryRowKind Kind)
{
    internal static GalleryRowIdentity Create(IGalleryRow row, int rowIndex)
    {
        ArgumentNullException.ThrowIfNull(row);

        if (row is ImageTileRow imageRow)
        {
            // A missing image or an Id of 0 or less falls back to the index key, e.g. row 7
            // becomes "image:index:7".
            long imageId = imageRow.Image?.Id ?? 0;
            string key = imageId > 0
                ? $"image:id:{imageId}"
                : $"image:index:{rowIndex}";
            return new GalleryRowIdentity(key, GalleryRowKind.ImageTile);
        }
        
        string unknownKey = $"unknown:index:{rowIndex}";
        return new GalleryRowIdentity(unknownKey, GalleryRowKind.Unknown);
    }
}
