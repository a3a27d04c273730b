namespace SyreTo.Core.Models;

/// <summary>A processing stage known to the database (table ImageProcessingServices); ServiceName is unique.</summary>
public class ImageProcessingService
{
    public int Id { get; set; }

    public string ServiceName { get; set; } = string.Empty;

    public List<ImageProcessingServiceResult> ImageProcessingServiceResults { get; set; } = [];
}

/// <summary>The outcome of one stage for one image (table ImageProcessingServiceResults).</summary>
public class ImageProcessingServiceResult
{
    public int Id { get; set; }

    public int ImageEntityId { get; set; }

    public ImageEntity ImageEntity { get; set; }

    public int ServiceId { get; set; }

    public ImageProcessingService ImageProcessingService { get; set; }

    public bool Success { get; set; }

    public DateTime ProcessedAtUtc { get; set; }

    public double DurationSeconds { get; set; }

    public string? Notes { get; set; }
}

/// <summary>Two images whose perceptual hashes are close (table NearDuplicatePairs).</summary>
public class NearDuplicatePair
{
    public int Id { get; set; }

    public int FirstImageId { get; set; }

    public int SecondImageId { get; set; }

    public int HammingDistance { get; set; }
}
