namespace SyreTo.Winui3.Controls;

/// <summary>
/// Provides data for FlatGalleryView.SelectionChanged.
/// </summary>
public sealed class FlatGalleryViewSelectionChangedEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the FlatGalleryViewSelectionChangedEventArgs class.
    /// </summary>
    public FlatGalleryViewSelectionChangedEventArgs(
        IReadOnlyList<int> selectedImageIds)
    {
        // Rejects null so SelectedImageIds is never null; the caller's list reference is stored as
        // passed, not copied.
        ArgumentNullException.ThrowIfNull(selectedImageIds);
        SelectedImageIds = selectedImageIds;
    }

    /// <summary>Selected image IDs after the change.</summary>
    public IReadOnlyList<int> SelectedImageIds { get; }
}
