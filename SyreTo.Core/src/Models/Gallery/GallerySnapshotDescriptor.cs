/*
 * Holds one gallery snapshot as immutable values: an id, a timestamp, its groups and two totals.
 * The constructor is the only place the values are checked, and it throws before any property is
 * set if a check fails. The totals are never compared with the groups' own counts, so callers must
 * keep them consistent.
 */
namespace SyreTo.Core.Models.Gallery;

public sealed class GallerySnapshotDescriptor
{
    public string SnapshotId { get; }
    public DateTime AsOfUtc { get; }
    public IReadOnlyList<GallerySnapshotGroup> Groups { get; }
    public int TotalImageCount { get; }
    public int TotalRowCount { get; }

    public GallerySnapshotDescriptor(
        string snapshotId,
        DateTime asOfUtc,
        IReadOnlyList<GallerySnapshotGroup> groups,
        int totalImageCount,
        int totalRowCount)
    {
        if (string.IsNullOrWhiteSpace(snapshotId))
        {
            throw new ArgumentException("Snapshot id cannot be null or whitespace.", nameof(snapshotId));
        }

        // The list is stored by reference and not copied, so later changes to it show through
        // Groups.
        ArgumentNullException.ThrowIfNull(groups);

        // Zero is allowed for both totals, so an empty snapshot is valid.
        if (totalImageCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalImageCount));
        }

        if (totalRowCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalRowCount));
        }

        SnapshotId = snapshotId;
        AsOfUtc = asOfUtc;
        Groups = groups;
        TotalImageCount = totalImageCount;
        TotalRowCount = totalRowCount;
    }
}
