namespace SyreTo.Core.Interfaces;

/// <summary>
/// One pipeline stage. Both stage base classes implement it; the orchestrator drives the
/// channel-based stages through PhotoProcessingServiceBase.
/// </summary>
public interface IPhotoProcessingService
{
    IPhotoProcessingResult ProcessPhoto(string filename);
}
