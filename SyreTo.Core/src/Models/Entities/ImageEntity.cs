using System.ComponentModel.DataAnnotations.Schema;
using SyreTo.Core.Configuration;
using SyreTo.Core.Helpers;

namespace SyreTo.Core.Models;

/// <summary>
/// One media file known to the library (table ImageEntities). The file lives at
/// StorageVolume.VolumeName / StorageDirectory.DirectoryName / FileName.
/// </summary>
public class ImageEntity
{
    public int Id { get; set; }

    public string FileName { get; set; } = string.Empty;

    public long FileSizeBytes { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public long TotalPixels { get; set; }

    public DateTime DateImageCreated { get; set; }

    public DateTime DateFileCreated { get; set; }

    public DateTime DateRecordCreated { get; set; } = DateTime.UtcNow;

    public DateTime? DateUnavailable { get; set; }

    public ImageAvailabilityState AvailabilityState { get; set; } = ImageAvailabilityState.Available;

    /// <summary>Null until a processing stage has decided whether the file decodes.</summary>
    public bool? IsValidImage { get; set; }

    public bool HasThumbnail { get; set; }

    public string? PrimaryThumbnail { get; set; }

    /// <summary>Null until the metadata stage has looked for an EXIF thumbnail.</summary>
    public bool? HasValidExifThumbnail { get; set; }

    public string? Hash { get; set; }

    public string? ContentHash { get; set; }

    public ulong? PerceptualDHash { get; set; }

    public DateTime? LastHashVerifiedUtc { get; set; }

    public double? Latitude { get; set; }

    public double? Longitude { get; set; }

    public float? ExifFaceDetectionConfidence { get; set; }

    public string? DebugNotes { get; set; }

    /// <summary>
    /// Date taken as ISO text, stored for filtering; null when DateImageCreated is before 1601
    /// (the default for an unknown date). The gallery's date-unknown span uses a 1900 cutoff instead.
    /// </summary>
    public string? DatetimeIso
    {
        get => DateImageCreated < UnknownDateLimit ? null : DateImageCreated.ToString("yyyy-MM-ddTHH:mm:ss");
        private set { }
    }

    /// <summary>Stored year of DateImageCreated, for month grouping.</summary>
    public int DateYear
    {
        get => DateImageCreated.Year;
        private set { }
    }

    /// <summary>Stored month of DateImageCreated, for month grouping.</summary>
    public int DateMonth
    {
        get => DateImageCreated.Month;
        private set { }
    }

    public int StorageDirectoryId { get; set; }

    public StorageDirectory StorageDirectory { get; set; }

    public int MediaSourceDirectoryEntityId { get; set; }

    public MediaSourceDirectoryEntity MediaSourceDirectoryEntity { get; set; }

    public List<ThumbnailItem> ThumbnailItems { get; set; } = [];

    public List<MetaDataItem> MetadataItems { get; set; } = [];

    public List<FaceEntity> Faces { get; set; } = [];

    public List<ImageProcessingServiceResult> ImageProcessingServiceResults { get; set; } = [];

    /// <summary>
    /// Volume, directory and file name joined; needs StorageDirectory and its StorageVolume loaded.
    /// </summary>
    [NotMapped]
    public string FullPath => Path.Combine(
        StorageDirectory?.StorageVolume?.VolumeName ?? string.Empty,
        StorageDirectory?.DirectoryName ?? string.Empty,
        FileName ?? string.Empty);

    [NotMapped]
    public bool IsSupportedImageFormat => ImageFormatHelper.IsSupportedImageFormat(Path.GetExtension(FileName ?? string.Empty));

    private static readonly DateTime UnknownDateLimit = new(1601, 1, 1);

    public ImageModel ToImageModel(ILiveGallerySettings settings) => new()
    {
        Id = Id,
        FilePath = FullPath,
        Title = FileName,
        DateImageCreated = DateImageCreated,
        DateFileCreated = DateFileCreated,
        FileSize = FileSizeBytes,
        Width = Width,
        Height = Height,
        IsValidImage = IsValidImage,
        IsSupportedImageFormat = IsSupportedImageFormat,
        HasThumbnail = HasThumbnail,
        PrimaryThumbnail_FileNameAndPath = string.IsNullOrEmpty(PrimaryThumbnail) || settings is null
            ? string.Empty
            : Path.Combine(settings.Directory_Thumbnails ?? string.Empty, PrimaryThumbnail),
        MetadataItems = MetadataItems?.Select(m => new ImageMetadataItemModel { Group = m.Group, Key = m.Key, Value = m.Value }).ToList() ?? [],
        Thumbnails = ThumbnailItems?.Select(t => t.ToThumbnailModel(settings)).ToList() ?? [],
        Faces = Faces?.Select(f => f.ToFaceModel()).ToList() ?? [],
    };
}
