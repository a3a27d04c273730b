namespace SyreTo.Winui3.Services.Display;

/// <summary>Which row a saved scroll anchor keeps in place.</summary>
internal enum GalleryAnchorPolicy
{
    None,
    TopVisibleRow
}
