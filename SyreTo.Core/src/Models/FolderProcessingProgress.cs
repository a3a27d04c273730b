namespace SyreTo.Core.Models;

/// <summary>
/// Represents the progress of processing images in a specific folder.
/// </summary>
public sealed record FolderProcessingProgress
{
    /// <summary>
    /// Gets the full path of the folder being processed.
    /// </summary>
    public required string FolderPath { get; init; }

    /// <summary>
    /// Gets the name of the service responsible for the processing.
    /// </summary>
    public required string ServiceName { get; init; }

    /// <summary>
    /// Gets the number of images processed so far in this folder for this service.
    /// </summary>
    public required int ProcessedCount { get; init; }

    /// <summary>
    /// Gets the total number of images that need processing in this folder for this service.
    /// </summary>
    public required int TotalImagesInFolder { get; init; }
}
