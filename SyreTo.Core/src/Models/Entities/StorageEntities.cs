using SyreTo.Core.Enums;

namespace SyreTo.Core.Models;

/// <summary>A drive or mount that holds media (table StorageVolumes). VolumeName is its root, e.g. "D:\".</summary>
public class StorageVolume
{
    public int Id { get; set; }

    public string VolumeName { get; set; } = string.Empty;

    public string? VolumeGuid { get; set; }

    public string? HardwareId { get; set; }

    public string? MountPath { get; set; }

    public bool IsAvailable { get; set; } = true;

    public bool IsMobileDevice { get; set; }

    public DateTime LastSeen { get; set; } = DateTime.UtcNow;

    public List<StorageDirectory> StorageDirectories { get; set; } = [];
}

/// <summary>A folder on a volume (table StorageDirectories); DirectoryName is relative to the volume root.</summary>
public class StorageDirectory
{
    public int Id { get; set; }

    public string DirectoryName { get; set; } = string.Empty;

    public MediaProcessingStatus MediaProcessingStatus { get; set; } = MediaProcessingStatus.Ready;

    public int StorageVolumeId { get; set; }

    public StorageVolume StorageVolume { get; set; }

    public List<ImageEntity> Images { get; set; } = [];
}

/// <summary>A folder the user added as a media source (table MediaSourceDirectories).</summary>
public class MediaSourceDirectoryEntity
{
    public int Id { get; set; }

    public string Path { get; set; } = string.Empty;

    public List<StorageDirectory> StorageDirectories { get; set; } = [];

    public List<ImageEntity> Images { get; set; } = [];
}
