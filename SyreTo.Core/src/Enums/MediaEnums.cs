namespace SyreTo.Core.Enums;

/// <summary>Processing state of a storage directory; only Ready directories appear in folder statistics.</summary>
public enum MediaProcessingStatus
{
    Pending = 0,
    Ready = 1,
}

/// <summary>Where a source folder lives: a local/network folder or a mobile device.</summary>
public enum FolderSourceType
{
    WindowsFolder = 0,
    MobileDeviceFolder = 1,
}
