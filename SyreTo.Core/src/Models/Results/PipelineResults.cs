/*
 * Defines the result types that image-processing stages produce: file discovery, thumbnails,
 * metadata, face detection, identity resolution and missing-thumbnail checks. Every class here
 * except FaceRegion derives from PhotoProcessingResultBase. FaceRegion is a plain value that
 * travels in the Faces list of FacialRecognitionResult.
 */
namespace SyreTo.Core.Models;

/// <summary>Marker for file-discovery results.</summary>
public interface IFileDiscoveredResult
{
}

public enum FileQueueStatus
{
    Success,
    Failed
}

/// <summary>One supported image file found by a folder scan.</summary>
public class FileDiscoveredResult : PhotoProcessingResultBase, IFileDiscoveredResult
{
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to Success, the enum's first member with value 0, so a result that never sets it
    /// counts as queued successfully.
    /// </summary>
    public FileQueueStatus ProcessingStatus { get; set; } = FileQueueStatus.Success;
}

public class ThumbnailCreationResult : PhotoProcessingResultBase
{
    public ImageEntity ImageEntity { get; set; }
    public ThumbnailItem ThumbnailModel { get; set; }
    public int OriginalImage_Width { get; set; }
    public int OriginalImage_Height { get; set; }
    /// <summary>
    /// Error and ErrorMessage are set separately, and ErrorMessage may be null even when Error is
    /// true.
    /// </summary>
    public bool Error { get; set; }
    public string? ErrorMessage { get; set; }
}

public class MetaDataResult : PhotoProcessingResultBase
{
    public string FullPath { get; set; } = string.Empty;
    public List<MetaDataItem> MetaDataItems { get; set; } = [];
    public ThumbnailItem? ExifThumbnail { get; set; }
    public bool HasValidExifThumbnail { get; set; }
    public int? ExifOrientation { get; set; }
    public float? ExifFaceDetectionConfidence { get; set; }
    public string? FileHash { get; set; }
    public string? ContentHash { get; set; }
    /// <summary>
    /// Non-nullable here, so an unset hash reads as 0; ImageEntity.PerceptualDHash is nullable
    /// instead.
    /// </summary>
    public ulong PerceptualDHash { get; set; }
    public DateTime? LastHashVerifiedUtc { get; set; }
    public List<string> XpKeywordTags { get; set; } = [];
    public List<FolderTagMatch> InferredFolderTags { get; set; } = [];
    public List<PersonSuggestionMatch> SuggestedPeople { get; set; } = [];
}

/// <summary>A face found in an image: pixel box, pose and embedding.</summary>
public class FaceRegion
{
    /// <summary>
    /// The box is an integer origin and size, whereas FaceEntity stores double edges named Left,
    /// Top, Right and Bottom.
    /// </summary>
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public float Yaw { get; set; }
    public float Pitch { get; set; }
    public float Roll { get; set; }
    /// <summary>
    /// May be null, for example when no embedding was produced for this face.
    /// </summary>
    public float[]? Encoding { get; set; }
    public int? ClusterId { get; set; }
    public int? PersonId { get; set; }
    public string? PersonName { get; set; }
    public string? CroppedFaceImagePath { get; set; }
    public string? SuggestedWLPGPersonName { get; set; }
}

public class FacialRecognitionResult : PhotoProcessingResultBase
{
    public List<FaceRegion> Faces { get; set; } = [];
}

/// <summary>
/// Adds no members beyond its base class.
/// </summary>
public class FaceIdentityResolutionResult : PhotoProcessingResultBase
{
}

public class MissingThumbnailResult : PhotoProcessingResultBase
{
    public string FullPath { get; set; } = string.Empty;
}
