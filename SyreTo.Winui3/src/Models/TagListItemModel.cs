using CommunityToolkit.Mvvm.ComponentModel;
using SyreTo.Core.Models;

namespace SyreTo.Winui3.Models;

/// <summary>A row of the Tags page: a tag, its photo count and whether the user may edit it.</summary>
public sealed class TagListItemModel : ObservableObject
{
    private string _name = string.Empty;

    public int TagId { get; init; }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public TagType TagType { get; init; }

    public TagDesignation Designation { get; init; }

    public int PhotoCount { get; init; }

    /// <summary>Only the user's own tags may be renamed, merged or deleted; system tags are read-only.</summary>
    public bool CanManage => Designation == TagDesignation.UserCreated;
}
