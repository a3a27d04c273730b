namespace SyreTo.Winui3.ViewModels;

/// <summary>What a right-click does to the gallery selection.</summary>
public enum RightClickSelectionBehavior
{
	KeepExistingSelection,
	ReplaceWithClickedItem
}
