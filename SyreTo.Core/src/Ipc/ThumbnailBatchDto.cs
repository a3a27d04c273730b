using System.Collections.Generic;

namespace SyreTo.Core.Ipc;

/// <summary>
/// Request to prepare thumbnails for an explicit list of image IDs.
/// </summary>
public sealed class ThumbnailBatchDto
{
    /// <summary>
    /// Starts empty so a request with no IDs never carries null.
    /// </summary>
    public List<int> ImageIds { get; set; } = [];
}
