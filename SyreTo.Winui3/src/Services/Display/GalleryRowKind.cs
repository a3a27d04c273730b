namespace SyreTo.Winui3.Services.Display;

/// <summary>The kind of gallery row a scroll anchor sits on.</summary>
internal enum GalleryRowKind
{
    Unknown,
    ImageTile
}
