/*
 * Keeps the set of selected gallery image ids and mirrors it onto each visible display model's
 * IsSelected and IsPointerOver flags. UpdateVisibleItems replaces the visible order and the id
 * lookup, then either trims the selection to what is still visible or drops it. Checkbox toggles,
 * shift ranges, right clicks and clears edit the id set together with the anchor and context ids.
 * Each of these edits ends in NotifySelectionChanged, which rewrites the model flags before
 * raising change notifications. Ordered results follow the visible order, not the order of clicks.
 * SyncSelectionFromVisualState works the other way, rebuilding the set from the models' own flags.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;

namespace SyreTo.Winui3.ViewModels;

public sealed class GallerySelectionController : ObservableObject
{
    /// <summary>
    /// Decides from two booleans whether a right click replaces the selection or leaves it alone.
    /// </summary>
    private readonly IGalleryRightClickSelectionPolicy rightClickSelectionPolicy;
    /// <summary>
    /// Unordered set. ApplyRightClick can add an id without checking that it is visible, so
    /// SelectedCount counts this raw set while SelectedIds lists only visible members.
    /// </summary>
    private readonly HashSet<int> selectedIds;
    /// <summary>
    /// Display order used for shift ranges and ordered output. A duplicate id would appear twice
    /// here but only once in the lookup, where the last model wins.
    /// </summary>
    private readonly List<int> visibleOrderIds;
    private readonly Dictionary<int, GalleryImageDisplayModel> visibleLookup;

    /// <summary>
    /// Fixed end of a shift range. Ctrl or plain toggles move it, and so does a replacing right
    /// click or a shift click when no anchor exists.
    /// </summary>
    private int? anchorItemId;
    /// <summary>
    /// Last item acted on. EffectivePrimaryItemId prefers it while it is still selected.
    /// </summary>
    private int? contextItemId;
    /// <summary>
    /// The one hovered item. ApplySelectionVisualState uses it to keep hover on an unselected tile.
    /// </summary>
    private int? pointerOverItemId;

    public GallerySelectionController(IGalleryRightClickSelectionPolicy rightClickSelectionPolicy)
    {
        ArgumentNullException.ThrowIfNull(rightClickSelectionPolicy);

        this.rightClickSelectionPolicy = rightClickSelectionPolicy;
        this.selectedIds = new HashSet<int>();
        this.visibleOrderIds = new List<int>();
        this.visibleLookup = new Dictionary<int, GalleryImageDisplayModel>();
    }

    public int SelectedCount
    {
        get { return this.selectedIds.Count; }
    }

    public bool HasSelection
    {
        get { return this.SelectedCount > 0; }
    }

    public int? AnchorItemId
    {
        get { return this.anchorItemId; }
    }

    public int? ContextItemId
    {
        get { return this.contextItemId; }
    }

    /// <summary>
    /// Returns the context item if it is selected, otherwise the first selected id in visible
    /// order, otherwise null. Example: order [5,8,2], selected {2,8}, context 5 gives 8.
    /// </summary>
    public int? EffectivePrimaryItemId
    {
        get
        {
            if (this.contextItemId.HasValue && this.selectedIds.Contains(this.contextItemId.Value))
            {
                return this.contextItemId.Value;
            }

            for (int i = 0; i < this.visibleOrderIds.Count; i++)
            {
                int itemId = this.visibleOrderIds[i];
                if (this.selectedIds.Contains(itemId))
                {
                    return itemId;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Builds a new list on every read by walking the visible order. Example: order [5,8,2] with
    /// selected {2,5} gives [5,2].
    /// </summary>
    public IReadOnlyList<int> SelectedIds
    {
        get
        {
            List<int> ordered = new List<int>();
            for (int i = 0; i < this.visibleOrderIds.Count; i++)
            {
                int itemId = this.visibleOrderIds[i];
                if (this.selectedIds.Contains(itemId))
                {
                    ordered.Add(itemId);
                }
            }

            return new ReadOnlyCollection<int>(ordered);
        }
    }

    /// <summary>
    /// Reuses SelectedIds for ordering and resolves each id through the lookup.
    /// </summary>
    public IReadOnlyList<GalleryImageDisplayModel> SelectedItems
    {
        get
        {
            List<GalleryImageDisplayModel> ordered = new List<GalleryImageDisplayModel>();
            IReadOnlyList<int> orderedIds = this.SelectedIds;

            for (int i = 0; i < orderedIds.Count; i++)
            {
                int itemId = orderedIds[i];
                GalleryImageDisplayModel? model;
                if (this.visibleLookup.TryGetValue(itemId, out model))
                {
                    ordered.Add(model);
                }
            }

            return new ReadOnlyCollection<GalleryImageDisplayModel>(ordered);
        }
    }

    /// <summary>
    /// Null throws before any state changes. Otherwise the old order and lookup are discarded
    /// wholesale.
    /// </summary>
    public void UpdateVisibleItems(IEnumerable<GalleryImageDisplayModel> images, bool preserveSelection)
    {
        ArgumentNullException.ThrowIfNull(images);

        this.visibleOrderIds.Clear();
        this.visibleLookup.Clear();

        foreach (GalleryImageDisplayModel image in images)
        {
            this.visibleOrderIds.Add(image.Id);
            // Uses the indexer rather than Add, so a repeated id overwrites instead of throwing.
            this.visibleLookup[image.Id] = image;
        }

        // Preserving keeps only ids still in the new lookup. Not preserving resets the selection,
        // anchor, context and hover.
        if (preserveSelection)
        {
            this.TrimSelectionToVisibleItems();
        }
        else
        {
            this.selectedIds.Clear();
            this.anchorItemId = null;
            this.contextItemId = null;
            this.pointerOverItemId = null;
        }

        // Runs after the lookup is rebuilt so the new models receive their selected and hover
        // flags.
        this.NotifySelectionChanged();
        LiveGalleryLogger.Instance?.LogInformation("[GallerySelection] Visible order updated count=" + this.visibleOrderIds.Count.ToString() + " selected=" + this.selectedIds.Count.ToString() + " preserveSelection=" + preserveSelection.ToString());
    }

    public bool IsSelected(int imageId)
    {
        return this.selectedIds.Contains(imageId);
    }

    /// <summary>
    /// Ids not in the visible lookup are ignored. Shift is checked first, so Shift together with
    /// Ctrl acts as a range.
    /// </summary>
    public void ToggleFromCheckbox(int imageId, bool isCtrlPressed, bool isShiftPressed)
    {
        if (!this.visibleLookup.ContainsKey(imageId))
        {
            return;
        }

        if (isShiftPressed)
        {
            this.SelectShiftRange(imageId);
            // Only the context moves here. SelectShiftRange keeps an existing anchor so that
            // repeated shift clicks pivot on it.
            this.contextItemId = imageId;
            this.NotifySelectionChanged();
            return;
        }

        // This branch and the plain branch below have the same effect: they flip this one id, keep
        // other selections, and move anchor and context to it.
        if (isCtrlPressed)
        {
            if (this.selectedIds.Contains(imageId))
            {
                this.selectedIds.Remove(imageId);
            }
            else
            {
                this.selectedIds.Add(imageId);
            }

            this.anchorItemId = imageId;
            this.contextItemId = imageId;
            this.NotifySelectionChanged();
            return;
        }

        if (this.selectedIds.Contains(imageId))
        {
            this.selectedIds.Remove(imageId);
        }
        else
        {
            this.selectedIds.Add(imageId);
        }

        this.anchorItemId = imageId;
        this.contextItemId = imageId;
        this.NotifySelectionChanged();
    }

    /// <summary>
    /// The policy sees whether anything is selected and whether the clicked item is. Only
    /// ReplaceWithClickedItem changes the set; any other decision just moves the context.
    /// </summary>
    public void ApplyRightClick(int imageId)
    {
        bool hasSelection = this.HasSelection;
        bool isClickedItemSelected = this.selectedIds.Contains(imageId);
        RightClickSelectionDecision decision = this.rightClickSelectionPolicy.Evaluate(hasSelection, isClickedItemSelected);

        if (decision.Behavior == RightClickSelectionBehavior.ReplaceWithClickedItem)
        {
            // Clears every model flag first, and NotifySelectionChanged then reapplies flags for
            // the single new selection.
            this.ResetTransientVisualState();
            this.selectedIds.Clear();
            this.selectedIds.Add(imageId);
            this.anchorItemId = imageId;
        }

        this.contextItemId = imageId;
        this.NotifySelectionChanged();
    }

    /// <summary>
    /// Resets the hover id as well, so a hovered tile loses its pointer-over look too.
    /// </summary>
    public void ClearSelection()
    {
        this.ResetTransientVisualState();
        this.selectedIds.Clear();
        this.anchorItemId = null;
        this.contextItemId = null;
        this.pointerOverItemId = null;
        this.NotifySelectionChanged();
    }

    /// <summary>
    /// Treats the models' IsSelected flags as the truth, so selected ids that are no longer visible
    /// are dropped. Anchor and context are left as they were and their changes are not announced.
    /// </summary>
    public void SyncSelectionFromVisualState()
    {
        this.selectedIds.Clear();

        foreach (KeyValuePair<int, GalleryImageDisplayModel> kvp in this.visibleLookup)
        {
            if (kvp.Value.IsSelected)
            {
                this.selectedIds.Add(kvp.Key);
            }
        }

        this.OnPropertyChanged(nameof(SelectedCount));
        this.OnPropertyChanged(nameof(HasSelection));
        this.OnPropertyChanged(nameof(SelectedIds));
        this.OnPropertyChanged(nameof(SelectedItems));
        this.OnPropertyChanged(nameof(EffectivePrimaryItemId));
    }

    /// <summary>
    /// Ids not in the lookup are ignored. Entering clears the previous hovered model so that only
    /// one tile shows hover.
    /// </summary>
    public void SetItemPointerOver(int imageId, bool isPointerOver)
    {
        GalleryImageDisplayModel? model;
        if (!this.visibleLookup.TryGetValue(imageId, out model))
        {
            return;
        }

        if (isPointerOver)
        {
            if (this.pointerOverItemId.HasValue && this.pointerOverItemId.Value != imageId)
            {
                GalleryImageDisplayModel? previous;
                if (this.visibleLookup.TryGetValue(this.pointerOverItemId.Value, out previous))
                {
                    previous.IsPointerOver = false;
                }
            }

            this.pointerOverItemId = imageId;
            model.IsPointerOver = true;
            return;
        }

        // Forgets the tracked id only if it is this item, but clears this model's flag either way.
        if (this.pointerOverItemId.HasValue && this.pointerOverItemId.Value == imageId)
        {
            this.pointerOverItemId = null;
        }

        model.IsPointerOver = isPointerOver;
    }

    /// <summary>
    /// Replaces the selection with the inclusive run between anchor and target in visible order,
    /// without moving the anchor. Example: order [10,20,30,40], anchor 40, target 20 gives indexes
    /// 3 and 1, selecting {20,30,40}.
    /// </summary>
    private void SelectShiftRange(int imageId)
    {
        if (!this.anchorItemId.HasValue)
        {
            this.selectedIds.Clear();
            this.selectedIds.Add(imageId);
            this.anchorItemId = imageId;
            return;
        }

        int anchorId = this.anchorItemId.Value;
        int anchorIndex = this.visibleOrderIds.IndexOf(anchorId);
        int targetIndex = this.visibleOrderIds.IndexOf(imageId);

        // If the anchor has left the visible order, this falls back to a single-item selection
        // just as when no anchor exists.
        if (anchorIndex < 0 || targetIndex < 0)
        {
            this.selectedIds.Clear();
            this.selectedIds.Add(imageId);
            this.anchorItemId = imageId;
            return;
        }

        int start = Math.Min(anchorIndex, targetIndex);
        int end = Math.Max(anchorIndex, targetIndex);

        this.selectedIds.Clear();

        for (int i = start; i <= end; i++)
        {
            int itemId = this.visibleOrderIds[i];
            this.selectedIds.Add(itemId);
        }
    }

    private void TrimSelectionToVisibleItems()
    {
        // Collects ids first because removing from a HashSet while enumerating it throws.
        List<int> toRemove = new List<int>();

        foreach (int itemId in this.selectedIds)
        {
            if (!this.visibleLookup.ContainsKey(itemId))
            {
                toRemove.Add(itemId);
            }
        }

        for (int i = 0; i < toRemove.Count; i++)
        {
            this.selectedIds.Remove(toRemove[i]);
        }

        // Anchor, context and hover ids that are no longer visible are cleared so that later shift
        // ranges and flag updates cannot refer to missing items.
        if (this.anchorItemId.HasValue && !this.visibleLookup.ContainsKey(this.anchorItemId.Value))
        {
            this.anchorItemId = null;
        }

        if (this.contextItemId.HasValue && !this.visibleLookup.ContainsKey(this.contextItemId.Value))
        {
            this.contextItemId = null;
        }

        if (this.pointerOverItemId.HasValue && !this.visibleLookup.ContainsKey(this.pointerOverItemId.Value))
        {
            this.pointerOverItemId = null;
        }
    }

    private void NotifySelectionChanged()
    {
        // Flags are applied before notifications so that handlers reading the models see them
        // already updated.
        this.ApplySelectionVisualState();
        this.OnPropertyChanged(nameof(SelectedCount));
        this.OnPropertyChanged(nameof(HasSelection));
        this.OnPropertyChanged(nameof(SelectedIds));
        this.OnPropertyChanged(nameof(SelectedItems));
        this.OnPropertyChanged(nameof(AnchorItemId));
        this.OnPropertyChanged(nameof(ContextItemId));
        this.OnPropertyChanged(nameof(EffectivePrimaryItemId));
    }

    /// <summary>
    /// A selected model always loses hover. An unselected model keeps hover only if it is the
    /// tracked hover item.
    /// </summary>
    private void ApplySelectionVisualState()
    {
        foreach (KeyValuePair<int, GalleryImageDisplayModel> kvp in this.visibleLookup)
        {
            bool shouldBeSelected = this.selectedIds.Contains(kvp.Key);
            kvp.Value.IsSelected = shouldBeSelected;

            if (!shouldBeSelected)
            {
                if (!this.pointerOverItemId.HasValue || this.pointerOverItemId.Value != kvp.Key)
                {
                    kvp.Value.IsPointerOver = false;
                }
            }
            else
            {
                kvp.Value.IsPointerOver = false;
            }
        }
    }

    /// <summary>
    /// Changes only model flags, not ids. Callers rebuild the flags afterwards through
    /// NotifySelectionChanged.
    /// </summary>
    private void ResetTransientVisualState()
    {
        foreach (KeyValuePair<int, GalleryImageDisplayModel> kvp in this.visibleLookup)
        {
            kvp.Value.IsSelected = false;
            kvp.Value.IsPointerOver = false;
        }
    }
}
