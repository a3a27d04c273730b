/*
 * Describes one group of a gallery snapshot as immutable values: keys, counts, a position and a
 * date range. The constructor rejects blank strings and negative numbers before any property is
 * set. No check relates the two counts to each other or to StartIndex.
 */
namespace SyreTo.Core.Models.Gallery;

public sealed class GallerySnapshotGroup
{
    public string Key { get; }
    public string DisplayName { get; }
    public int ImageCount { get; }
    public int ThumbnailCount { get; }
    public int StartIndex { get; }
    public DateTime GroupStartUtc { get; }
    public DateTime GroupEndUtcExclusive { get; }
    public bool IsUnknown { get; }

    public GallerySnapshotGroup(
        string key,
        string displayName,
        int imageCount,
        int thumbnailCount,
        int startIndex,
        DateTime groupStartUtc,
        DateTime groupEndUtcExclusive,
        bool isUnknown)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Group key cannot be null or whitespace.", nameof(key));
        }

        if (string.IsNullOrWhiteSpace(displayName))
        {
            throw new ArgumentException("Display name cannot be null or whitespace.", nameof(displayName));
        }

        if (imageCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(imageCount));
        }

        if (thumbnailCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(thumbnailCount));
        }

        // StartIndex may be zero but not negative. For example, 0 passes and -1 throws with the
        // parameter named.
        if (startIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(startIndex));
        }

        Key = key;
        DisplayName = displayName;
        ImageCount = imageCount;
        ThumbnailCount = thumbnailCount;
        StartIndex = startIndex;
        // Neither date is validated, so nothing enforces that the start comes before the end.
        GroupStartUtc = groupStartUtc;
        GroupEndUtcExclusive = groupEndUtcExclusive;
        // IsUnknown is stored as given. Key and DisplayName must still be non-blank even when it
        // is true.
        IsUnknown = isUnknown;
    }
}
