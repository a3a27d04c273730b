namespace SyreTo.Core.Services.Search;

/// <summary>
/// Result bundle for consolidated flat-view count query.
/// Combines total media items and thumbnail count in a single round-trip.
/// </summary>
public record FlatRowCountResult(int TotalRows, int ThumbnailCount);
