/*
 * Event data that carries the image ids of a finished thumbnail batch.
 */
using System;
using System.Collections.Generic;

namespace SyreTo.Core.Models;

public sealed class ThumbnailBatchCompletedEventArgs : EventArgs
{
    /// <summary>
    /// Callers must set this when creating the args, because `required` enforces it.
    /// </summary>
    public required IReadOnlyList<int> ImageIds { get; init; }
}
