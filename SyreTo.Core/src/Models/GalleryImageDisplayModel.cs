using CommunityToolkit.Mvvm.ComponentModel;

namespace SyreTo.Core.Models;

/// <summary>
/// A gallery tile: image id, thumbnail path and the selection / hover flags the gallery view binds to.
/// </summary>
public sealed class GalleryImageDisplayModel : ObservableObject
{
    private bool _isSelected;
    private bool _isPointerOver;

    public GalleryImageDisplayModel(int id, string thumbnailPath)
    {
        Id = id;
        ThumbnailPath = thumbnailPath;
    }

    public int Id { get; }
    public string ThumbnailPath { get; }
    public string OriginalFileNameAndPath { get; set; } = string.Empty;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsPointerOver
    {
        get => _isPointerOver;
        set => SetProperty(ref _isPointerOver, value);
    }
}
