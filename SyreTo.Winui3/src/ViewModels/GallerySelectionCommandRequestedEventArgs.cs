/*
 * Carries which selection command was requested and the IDs it applies to. The constructor rejects
 * a null ID list, so SelectedIds is never null.
 */
using System;
using System.Collections.Generic;

namespace SyreTo.Winui3.ViewModels;

public sealed class GallerySelectionCommandRequestedEventArgs : EventArgs
{
	public GallerySelectionCommandRequestedEventArgs(
		GallerySelectionCommandKind commandKind,
		IReadOnlyList<int> selectedIds)
	{
		ArgumentNullException.ThrowIfNull(selectedIds);
		CommandKind = commandKind;
		SelectedIds = selectedIds;
	}

	public GallerySelectionCommandKind CommandKind { get; }
	public IReadOnlyList<int> SelectedIds { get; }
}
