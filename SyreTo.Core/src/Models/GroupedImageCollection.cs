using System.Collections.ObjectModel;

namespace SyreTo.Core.Models;

/// <summary>
/// One group of images ready for grouped list binding: the group's header data plus its images.
/// </summary>
public sealed class GroupedImageCollection : ObservableCollection<ImageModel>
{
    public GroupedImageCollection(ImageGroup group, GroupingMode mode)
        : base(group.Images)
    {
        Group = group;
        Mode = mode;
    }

    public ImageGroup Group { get; }
    public GroupingMode Mode { get; }
    public string Key => Group.Key;
    public string DisplayName => Group.DisplayName;
    public int ImageCount => Group.ImageCount;

    public static GroupedImageCollection FromImageGroup(ImageGroup group, GroupingMode mode)
    {
        ArgumentNullException.ThrowIfNull(group);
        return new GroupedImageCollection(group, mode);
    }
}
