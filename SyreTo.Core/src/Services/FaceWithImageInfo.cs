/*
 * Pairs a detected face with its source image, thumbnail paths and person name.
 */
namespace SyreTo.Core.Services;

public class FaceWithImageInfo
{
    public int FaceId { get; set; }
    public int ImageId { get; set; }
    public string CroppedFaceThumbnailPath { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "Unknown" until a name is assigned.
    /// </summary>
    public string PersonName { get; set; } = "Unknown";
    public string ImageThumbnailPath { get; set; } = string.Empty;
}
