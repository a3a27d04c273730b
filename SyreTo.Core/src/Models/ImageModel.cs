namespace SyreTo.Core.Models;

/// <summary>Detail view of one image, built from an <see cref="ImageEntity"/> for the screens.</summary>
public class ImageModel
{
    public int Id { get; set; }

    public string FilePath { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public DateTime DateImageCreated { get; set; }

    public DateTime DateFileCreated { get; set; }

    public long FileSize { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public bool? IsValidImage { get; set; }

    public bool IsSupportedImageFormat { get; set; }

    public bool HasThumbnail { get; set; }

    /// <summary>Full path of the primary thumbnail file, or empty when there is none.</summary>
    public string PrimaryThumbnail_FileNameAndPath { get; set; } = string.Empty;

    public List<ImageMetadataItemModel> MetadataItems { get; set; } = [];

    public List<ThumbnailModel> Thumbnails { get; set; } = [];

    public List<FaceModel> Faces { get; set; } = [];

    /// <summary>
    /// Metadata groups for the photo view, in display order: group name and the metadata keys
    /// (as the metadata reader names them) that belong to it; other keys go to "Other".
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string[]>> DefaultMetadataGroupDefinitions { get; } =
    [
        new("Camera", ["Make", "Model", "Lens Model", "Lens Make", "Software"]),
        new("Exposure", ["Exposure Time", "F-Number", "ISO Speed Ratings", "Focal Length", "Flash", "Exposure Bias Value", "Exposure Program", "Metering Mode", "White Balance Mode"]),
        new("Date", ["Date/Time Original", "Date/Time Digitized", "Date/Time"]),
        new("Image", ["Image Width", "Image Height", "Orientation", "Color Space", "X Resolution", "Y Resolution"]),
        new("Location", ["GPS Latitude", "GPS Latitude Ref", "GPS Longitude", "GPS Longitude Ref", "GPS Altitude"]),
        new("File", ["File Name", "File Size", "File Modified Date", "Detected File Type Name", "Detected MIME Type"]),
    ];
}

/// <summary>One metadata tag of an image for display.</summary>
public class ImageMetadataItemModel
{
    public string Group { get; set; } = string.Empty;

    public string Key { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;
}

/// <summary>A thumbnail of an image for display; FullPath joins the thumbnail folder and FileName.</summary>
public class ThumbnailModel
{
    public int Id { get; set; }

    public int ImageId { get; set; }

    public string FileName { get; set; } = string.Empty;

    public string FullPath { get; set; } = string.Empty;

    public int Width { get; set; }

    public int Height { get; set; }

    public long FileSizeBytes { get; set; }

    public bool IsExif { get; set; }
}

/// <summary>A detected face of an image for display; the box is in image pixels.</summary>
public class FaceModel
{
    public int Id { get; set; }

    public int ImageId { get; set; }

    public int? PersonId { get; set; }

    public string PersonName { get; set; } = string.Empty;

    public double Left { get; set; }

    public double Top { get; set; }

    public double Right { get; set; }

    public double Bottom { get; set; }

    public string? CroppedFaceImagePath { get; set; }

    public string? SuggestedWLPGPersonName { get; set; }

    public bool IsUserSpecifiedIdentity { get; set; }
}
