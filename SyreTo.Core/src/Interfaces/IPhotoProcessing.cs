using SyreTo.Core.Models;

namespace SyreTo.Core.Interfaces;

/// <summary>The outcome of one processing stage for one image, as the channels and the database see it.</summary>
public interface IPhotoProcessingResult
{
    int WorkItemId { get; set; }

    int MediaSourceDirectoryEntityId { get; set; }

    bool Success { get; set; }

    TimeSpan GetProcessingDuration();

    void StopProcessingTimer();
}

/// <summary>An image queued for a processing stage; lower Priority values are taken first.</summary>
public interface IPhotoProcessingRequest
{
    ImageEntity WorkItem { get; }

    long Priority { get; set; }
}
