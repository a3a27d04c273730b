using System;

namespace SyreTo.Core.Helpers;

/// <summary>
/// Result of a native image resize operation — tracks dimensions and which library was used.
/// </summary>
public sealed record ImageResizeResult
{
    public bool Success { get; init; }
    public int OriginalWidth { get; init; }
    public int OriginalHeight { get; init; }
    /// <summary>
    /// Size after decoding, to compare with the original size above.
    /// </summary>
    public int DecodedWidth { get; init; }
    public int DecodedHeight { get; init; }
    /// <summary>
    /// Starts empty rather than null when no library name is set.
    /// </summary>
    public string LibraryUsed { get; init; } = string.Empty;
    public Exception? Exception { get; init; }
}
