namespace SyreTo.Core.Models;

/// <summary>One page of image models and the number of all matches.</summary>
public class ImageModelCollection
{
    public List<ImageModel> ImageModels { get; set; } = [];

    public int TotalImages { get; set; }
}

/// <summary>One page of image summaries with the counts a gallery shows beside it.</summary>
public class ImageSummaryCollection
{
    public List<ImageSummaryDto> Items { get; set; } = [];

    /// <summary>Number of images matching the filter.</summary>
    public int TotalImages { get; set; }

    public int TotalImagesInDatabase { get; set; }

    public int TotalImagesWithThumbnails { get; set; }
}

/// <summary>A gallery tile row projected straight from the database.</summary>
public sealed record ImageSummaryDto(
    int Id,
    string FilePath,
    string FileName,
    string? ThumbnailPath,
    int ThumbnailWidth,
    int ThumbnailHeight,
    long FileSizeBytes,
    int Width,
    int Height,
    DateTime? DateImageCreated,
    DateTime? DateFileCreated,
    int FaceCount,
    bool HasThumbnail,
    double? Latitude,
    double? Longitude);

/// <summary>One bar of a library-statistics breakdown, e.g. Label ".jpg", Count 120.</summary>
public sealed record CountItem(string Label, int Count);

/// <summary>A cropped face file and the person it belongs to, for the grouped-faces page.</summary>
public class CroppedFaceImage
{
    public int? PersonId { get; set; }

    public string PersonName { get; set; } = string.Empty;

    public string ImageFilePath { get; set; } = string.Empty;
}

/// <summary>A face embedding held in memory with the path of its cropped face image.</summary>
public class FaceEmbedding
{
    public float[] Encoding { get; set; } = [];

    public string FaceImagePath { get; set; } = string.Empty;
}
