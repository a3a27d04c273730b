namespace SyreTo.Core.Interfaces;

/// <summary>
/// Optional face check run by MetaDataService; returns a confidence, or null when it cannot tell.
/// </summary>
public interface IExifFaceDetector
{
    Task<float?> DetectFacesAsync(string imagePath, CancellationToken ct = default);
}
