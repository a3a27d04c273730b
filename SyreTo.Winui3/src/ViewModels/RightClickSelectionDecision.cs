/*
 * Immutable value holding the right-click selection behavior chosen for one click.
 */
namespace SyreTo.Winui3.ViewModels;

public readonly struct RightClickSelectionDecision
{
	public RightClickSelectionDecision(RightClickSelectionBehavior behavior)
	{
		Behavior = behavior;
	}

	public RightClickSelectionBehavior Behavior { get; }
}
