/*
 * Immutable snapshot of a gallery scroll anchor: the anchored row's index, identity key and kind,
 * offsets, viewport size, metric versions, grouping token and policy.
 */
namespace SyreTo.Winui3.Services.Display;

internal sealed record GalleryAnchorState(
    int AnchorRowIndex,
    string AnchorIdentityKey,
    GalleryRowKind AnchorRowKind,
    double RelativeVerticalOffset,
    double SavedVerticalOffset,
    double ViewportWidth,
    double ViewportHeight,
    int TileMetricsVersion,
    int SeparatorMetricsVersion,
    string GroupingContextToken,
    GalleryAnchorPolicy AnchorPolicy);
