namespace SyreTo.Winui3.Services.Gallery;

/// <summary>How many tiles fit the viewport: columns, visible rows and items, row height, tile size.</summary>
internal readonly record struct GalleryViewportMetrics(
    int Columns,
    int VisibleRows,
    int VisibleItems,
    double RowHeight,
    double TileSize);
