namespace SyreTo.Winui3.ViewModels;

/// <summary>
/// Explorer-style right-click rule.
/// Right-clicking an unselected item moves selection to that item; right-clicking a
/// selected item keeps the existing selection so bulk actions apply to the current set.
/// </summary>
public sealed class ExplorerGalleryRightClickSelectionPolicy : IGalleryRightClickSelectionPolicy
{
	public RightClickSelectionDecision Evaluate(bool hasSelection, bool clickedItemIsSelected)
	{
		// The hasSelection argument is not used; only whether the clicked item is selected decides
		// the result.
		return clickedItemIsSelected
			? new RightClickSelectionDecision(RightClickSelectionBehavior.KeepExistingSelection)
			: new RightClickSelectionDecision(RightClickSelectionBehavior.ReplaceWithClickedItem);
	}
}
