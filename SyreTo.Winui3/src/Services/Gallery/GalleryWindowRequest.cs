namespace SyreTo.Winui3.Services.Gallery;

/// <summary>A window of item indexes to load, with its buffer and the visible range inside it.</summary>
internal readonly record struct GalleryWindowRequest(
    int WindowStart,
    int WindowLength,
    int BufferItems,
    int TopVisibleIndex,
    int BottomVisibleIndex);
