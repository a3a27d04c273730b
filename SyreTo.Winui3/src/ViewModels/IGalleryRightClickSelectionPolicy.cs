namespace SyreTo.Winui3.ViewModels;

/// <summary>Decides how a right-click changes the gallery selection.</summary>
public interface IGalleryRightClickSelectionPolicy
{
	RightClickSelectionDecision Evaluate(bool hasSelection, bool clickedItemIsSelected);
}
