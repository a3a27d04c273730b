using SyreTo.Core.Models;
using SyreTo.Winui3.ViewModels;
using Xunit;

namespace SyreTo.Tests.Ui;

/// <summary>The gallery's selection rules: clicks, Shift ranges and the Explorer-style right-click.</summary>
public sealed class GallerySelectionTests
{
    private readonly List<GalleryImageDisplayModel> tiles = Enumerable.Range(1, 5).Select(id => new GalleryImageDisplayModel(id, $"t{id}.jpg")).ToList();
    private readonly GallerySelectionController controller = new(new ExplorerGalleryRightClickSelectionPolicy());

    public GallerySelectionTests() => controller.UpdateVisibleItems(tiles, preserveSelection: false);

    [Fact]
    public void Clicks_ShiftRange_AndRightClickPolicy()
    {
        controller.ToggleFromCheckbox(2, isCtrlPressed: false, isShiftPressed: false);
        controller.ToggleFromCheckbox(4, isCtrlPressed: false, isShiftPressed: true);
        Assert.Equal([2, 3, 4], controller.SelectedIds);
        Assert.Equal([false, true, true, true, false], tiles.Select(t => t.IsSelected));

        // Right-click on a selected tile keeps the set, so a bulk action applies to all three.
        controller.ApplyRightClick(3);
        Assert.Equal([2, 3, 4], controller.SelectedIds);
        Assert.Equal(3, controller.EffectivePrimaryItemId);

        // Right-click outside the selection moves it to the clicked tile.
        controller.ApplyRightClick(5);
        Assert.Equal([5], controller.SelectedIds);
        Assert.Equal([false, false, false, false, true], tiles.Select(t => t.IsSelected));
    }

    [Fact]
    public void SelectionOfTilesThatScrollAway_IsDropped()
    {
        controller.ToggleFromCheckbox(1, isCtrlPressed: true, isShiftPressed: false);
        controller.ToggleFromCheckbox(5, isCtrlPressed: true, isShiftPressed: false);

        controller.UpdateVisibleItems(tiles.Take(3), preserveSelection: true);

        Assert.Equal([1], controller.SelectedIds);
    }
}
