namespace SyreTo.Core.Models;

/// <summary>
/// Metadata for a person-based photo group
/// </summary>
public sealed record PersonGroupMetadata(int PersonId, string PersonName)
{
    /// <summary>
    /// Get display name for this person group
    /// </summary>
    /// <returns>Person name or "Person {Id}" if name is null or blank</returns>
    public string GetDisplayName() => !string.IsNullOrWhiteSpace(PersonName) 
        ? PersonName! 
        : $"Person {PersonId}";
}

/// <summary>
/// Metadata for a folder-based photo group
/// </summary>
public sealed record FolderGroupMetadata(string FolderPath);

/// <summary>
/// Metadata for a camera-based photo group
/// </summary>
public sealed record CameraGroupMetadata(string CameraModel);
