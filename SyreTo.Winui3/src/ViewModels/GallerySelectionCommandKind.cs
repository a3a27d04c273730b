namespace SyreTo.Winui3.ViewModels;

/// <summary>The commands the gallery's selection toolbar and context menu raise.</summary>
public enum GallerySelectionCommandKind
{
	Open,
	Tag,
	Print,
	RotateLeft,
	RotateRight,
	CopyToFolder,
	ClearSelection
}
