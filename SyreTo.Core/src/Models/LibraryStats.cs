/*
 * Holds a point-in-time set of library counts and breakdown lists, plus a patch type whose members
 * are all optional. LibraryStats is built once through init-only setters, so its values cannot
 * change after construction. LibraryStatsPatch has mutable setters and leaves out the snapshot
 * time.
 */
namespace SyreTo.Core.Models;

/// <summary>
/// Properties are init-only, so a changed figure means building a new instance rather than editing
/// this one.
/// </summary>
public sealed class LibraryStats
{
    public int TotalImages { get; init; }
    public int ImagesWithFaces { get; init; }
    public int ImagesWithFacialGrouping { get; init; }
    public int ImagesWithWlpgInferredIdentity { get; init; }
    public int ImagesWithGps { get; init; }
    public int ImagesWithWlpgData { get; init; }
    public int ImagesWithExifData { get; init; }
    public int ImagesWithThumbnails { get; init; }

    public int TotalWlpgNamedFaces { get; init; }
    public int WlpgFacesMatchedToPerson { get; init; }

    public int ImagesWithExifThumbnails { get; init; }
    public int ImagesWithGeneratedThumbnails { get; init; }

    public int TotalMetadataItems { get; init; }
    public int ImagesWithMetadata { get; init; }

    public int ExactDuplicateCount { get; init; }
    public int NearDuplicateCount { get; init; }

    public int PanoramaCount { get; init; }
    public int UltraPanoramaCount { get; init; }
    public int VerticalPanoramaCount { get; init; }

    /// <summary>
    /// Each breakdown list defaults to a shared empty array, so readers get zero items rather than
    /// null when a list is never set.
    /// </summary>
    public IReadOnlyList<CountItem> ByFileExtension { get; init; } = Array.Empty<CountItem>();
    public IReadOnlyList<CountItem> ByCameraMake { get; init; } = Array.Empty<CountItem>();
    public IReadOnlyList<CountItem> ByCameraModel { get; init; } = Array.Empty<CountItem>();
    public IReadOnlyList<CountItem> BySourceFolder { get; init; } = Array.Empty<CountItem>();
    public IReadOnlyList<CountItem> ByYear { get; init; } = Array.Empty<CountItem>();

    /// <summary>
    /// The default is taken from the clock when the instance is created, in UTC, unless an
    /// initializer supplies another value.
    /// </summary>
    public DateTime SnapshotUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Every member is nullable, so a patch can carry any subset of the figures while the rest stay
/// null. Its members mirror those of LibraryStats except SnapshotUtc.
/// </summary>
public sealed class LibraryStatsPatch
{
    public int? TotalImages { get; set; }
    public int? ImagesWithFaces { get; set; }
    public int? ImagesWithFacialGrouping { get; set; }
    public int? ImagesWithWlpgInferredIdentity { get; set; }
    public int? ImagesWithGps { get; set; }
    public int? ImagesWithWlpgData { get; set; }
    public int? ImagesWithExifData { get; set; }
    public int? ImagesWithThumbnails { get; set; }
    public int? PanoramaCount { get; set; }
    public int? UltraPanoramaCount { get; set; }
    public int? VerticalPanoramaCount { get; set; }

    public int? TotalMetadataItems { get; set; }
    public int? ImagesWithMetadata { get; set; }

    public int? TotalWlpgNamedFaces { get; set; }
    public int? WlpgFacesMatchedToPerson { get; set; }

    public int? ImagesWithExifThumbnails { get; set; }
    public int? ImagesWithGeneratedThumbnails { get; set; }

    public int? ExactDuplicateCount { get; set; }
    public int? NearDuplicateCount { get; set; }

    public IReadOnlyList<CountItem>? ByFileExtension { get; set; }
    public IReadOnlyList<CountItem>? ByCameraMake { get; set; }
    public IReadOnlyList<CountItem>? ByCameraModel { get; set; }
    public IReadOnlyList<CountItem>? BySourceFolder { get; set; }
    public IReadOnlyList<CountItem>? ByYear { get; set; }
}
