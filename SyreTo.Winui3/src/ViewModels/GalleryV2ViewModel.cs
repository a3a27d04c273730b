/*
 * Drives the gallery view: tile size presets, image counts and selection commands, with selection
 * held by a GallerySelectionController it owns. Tile and toolbar commands call into the
 * controller, and the controller's change notifications come back through
 * SelectionController_PropertyChanged. That handler republishes this view model's selection
 * properties and refreshes CanExecute on every command. Batch commands do no work here; they raise
 * SelectionCommandRequested with the selected ids in visible order, and opening an item raises
 * ItemDetailsRequested, so the actual actions belong to subscribers. UpdateVisibleItems hands the
 * controller fresh models built from bare ids.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreTo.Core.Models;
using Microsoft.UI.Xaml;

namespace SyreTo.Winui3.ViewModels;

public class GalleryV2ViewModel : ObservableObject
{
    /// <summary>
    /// TotalImageCount does not feed CountSummaryText; only the filtered and library counts do.
    /// </summary>
    private int totalImageCount;
    private int filteredImageCount;
    private int libraryTotalImageCount;
    /// <summary>
    /// Created in the constructor with the Explorer-style right-click policy. Its PropertyChanged
    /// event is the only path by which selection changes reach this view model.
    /// </summary>
    private readonly GallerySelectionController selectionController;

    // Size presets: Tiny 60, Small 140, Medium 220, Large 320
    private const double SizeTiny = 60;
    private const double SizeSmall = 140;
    private const double SizeMedium = 220;
    private const double SizeLarge = 320;

    /// <summary>
    /// Carries the command kind and a snapshot of selected ids, taken when the command runs.
    /// </summary>
    public event EventHandler<GallerySelectionCommandRequestedEventArgs>? SelectionCommandRequested;
    /// <summary>
    /// Raised only for positive ids.
    /// </summary>
    public event EventHandler<int>? ItemDetailsRequested;

    /// <summary>
    /// Starts on the Medium preset, 220.
    /// </summary>
    private double imageSize = SizeMedium;
    private string statusText = string.Empty;

    public GalleryV2ViewModel()
    {
        IGalleryRightClickSelectionPolicy rightClickPolicy = new ExplorerGalleryRightClickSelectionPolicy();
        this.selectionController = new GallerySelectionController(rightClickPolicy);
        this.selectionController.PropertyChanged += this.SelectionController_PropertyChanged;

        // Has no CanExecute predicate, so it is always enabled; null parameters are ignored in the
        // handler.
        this.ToggleItemSelectionCommand = new RelayCommand<GalleryTileSelectionRequest>(this.ExecuteToggleItemSelection);
        this.OpenItemDetailsCommand = new RelayCommand<int>(
            execute: this.ExecuteOpenItemDetails,
            canExecute: this.CanExecuteOpenItemDetails);
        this.SelectRangeCommand = new RelayCommand<int>(
            execute: this.ExecuteSelectRange,
            canExecute: this.CanExecuteSelectRange);
        this.OpenSelectionCommand = new RelayCommand(
            execute: this.ExecuteOpenSelection,
            canExecute: this.CanExecuteOpenSelection);
        this.ClearSelectionCommand = new RelayCommand(
            execute: this.ExecuteClearSelection,
            canExecute: this.CanExecuteClearSelection);
        // Tag, print, both rotations and copy all share one predicate, so they are enabled exactly
        // when anything is selected.
        this.TagSelectionCommand = new RelayCommand(
            execute: this.ExecuteTagSelection,
            canExecute: this.CanExecuteBatchSelectionCommand);
        this.PrintSelectionCommand = new RelayCommand(
            execute: this.ExecutePrintSelection,
            canExecute: this.CanExecuteBatchSelectionCommand);
        this.RotateLeftSelectionCommand = new RelayCommand(
            execute: this.ExecuteRotateLeftSelection,
            canExecute: this.CanExecuteBatchSelectionCommand);
        this.RotateRightSelectionCommand = new RelayCommand(
            execute: this.ExecuteRotateRightSelection,
            canExecute: this.CanExecuteBatchSelectionCommand);
        this.CopyToFolderSelectionCommand = new RelayCommand(
            execute: this.ExecuteCopyToFolderSelection,
            canExecute: this.CanExecuteBatchSelectionCommand);

        // Initialize preset commands
        this.SetSizeTinyCommand = new RelayCommand(() => this.ImageSize = SizeTiny);
        this.SetSizeSmallCommand = new RelayCommand(() => this.ImageSize = SizeSmall);
        this.SetSizeMediumCommand = new RelayCommand(() => this.ImageSize = SizeMedium);
        this.SetSizeLargeCommand = new RelayCommand(() => this.ImageSize = SizeLarge);
    }

    public double ImageSize
    {
        get => this.imageSize;
        set
        {
            // SetProperty returns false for an unchanged value, so the preset flags are
            // re-announced only on real changes.
            if (this.SetProperty(ref this.imageSize, value))
            {
                OnPropertyChanged(nameof(IsTinyPreset));
                OnPropertyChanged(nameof(IsSmallPreset));
                OnPropertyChanged(nameof(IsMediumPreset));
                OnPropertyChanged(nameof(IsLargePreset));
            }
        }
    }

    /// <summary>
    /// The preset flags are ranges, not exact matches. The four bands neither overlap nor leave
    /// gaps, so a free size lands in one band. Example: 180 is above 140 and at most 220, so
    /// IsMediumPreset is true.
    /// </summary>
    public bool IsTinyPreset => this.imageSize <= SizeTiny;
    public bool IsSmallPreset => this.imageSize > SizeTiny && this.imageSize <= SizeSmall;
    public bool IsMediumPreset => this.imageSize > SizeSmall && this.imageSize <= SizeMedium;
    public bool IsLargePreset => this.imageSize > SizeMedium;

    public IRelayCommand SetSizeTinyCommand { get; }
    public IRelayCommand SetSizeSmallCommand { get; }
    public IRelayCommand SetSizeMediumCommand { get; }
    public IRelayCommand SetSizeLargeCommand { get; }

    public int TotalImageCount
    {
        get => this.totalImageCount;
        // Plain stored value with no dependent properties.
        set => this.SetProperty(ref this.totalImageCount, value);
    }

    public int FilteredImageCount
    {
        get => this.filteredImageCount;
        set
        {
            if (this.SetProperty(ref this.filteredImageCount, value))
            {
                OnPropertyChanged(nameof(CountSummaryText));
            }
        }
    }

    public int LibraryTotalImageCount
    {
        get => this.libraryTotalImageCount;
        set
        {
            if (this.SetProperty(ref this.libraryTotalImageCount, value))
            {
                OnPropertyChanged(nameof(CountSummaryText));
            }
        }
    }

    /// <summary>
    /// When the library total is zero or less, the filtered count stands in for it. Example:
    /// filtered 12 with library 0 gives "Showing 12 of 12 photos". N0 adds group separators
    /// according to the current culture.
    /// </summary>
    public string CountSummaryText
    {
        get
        {
            int filtered = this.FilteredImageCount;
            int library = this.LibraryTotalImageCount > 0 ? this.LibraryTotalImageCount : filtered;
            return $"Showing {filtered:N0} of {library:N0} photos";
        }
    }

    public string StatusText
    {
        get => this.statusText;
        set => this.SetProperty(ref this.statusText, value);
    }

    public IRelayCommand OpenSelectionCommand { get; }
    public IRelayCommand ClearSelectionCommand { get; }
    public IRelayCommand TagSelectionCommand { get; }
    public IRelayCommand PrintSelectionCommand { get; }
    public IRelayCommand RotateLeftSelectionCommand { get; }
    public IRelayCommand RotateRightSelectionCommand { get; }
    public IRelayCommand CopyToFolderSelectionCommand { get; }

    public IRelayCommand<GalleryTileSelectionRequest> ToggleItemSelectionCommand { get; }
    public IRelayCommand<int> OpenItemDetailsCommand { get; }
    public IRelayCommand<int> SelectRangeCommand { get; }

    /// <summary>
    /// Reads the controller's raw set count, which can include ids not in SelectedIds.
    /// </summary>
    public int SelectedCount
    {
        get { return this.selectionController.SelectedCount; }
    }

    public bool HasSelection
    {
        get { return this.SelectedCount > 0; }
    }

    public Visibility SelectionToolbarVisibility
    {
        get { return this.HasSelection ? Visibility.Visible : Visibility.Collapsed; }
    }

    /// <summary>
    /// Only a count of exactly 1 uses the singular; 0 reads "0 items selected".
    /// </summary>
    public string SelectionSummaryText
    {
        get
        {
            int count = this.SelectedCount;
            return count == 1 ? "1 item selected" : string.Format("{0:N0} items selected", count);
        }
    }

    public IReadOnlyList<int> SelectedIds
    {
        get { return this.selectionController.SelectedIds; }
    }

    /// <summary>
    /// Builds a new model for each id with an empty second argument and always preserves selection.
    /// Ids still present stay selected, and the controller then sets the flags on these new models.
    /// </summary>
    public void UpdateVisibleItems(IReadOnlyList<int> imageIds)
    {
        ArgumentNullException.ThrowIfNull(imageIds);

        List<GalleryImageDisplayModel> models = new List<GalleryImageDisplayModel>();
        for (int i = 0; i < imageIds.Count; i++)
        {
            int imageId = imageIds[i];
            GalleryImageDisplayModel model = new GalleryImageDisplayModel(imageId, string.Empty);
            models.Add(model);
        }

        this.selectionController.UpdateVisibleItems(models, preserveSelection: true);
    }

    private bool CanExecuteOpenItemDetails(int imageId)
    {
        // Only positive ids are accepted. The execute handlers repeat the check because Execute
        // can be called without asking CanExecute first.
        return imageId > 0;
    }

    private bool CanExecuteSelectRange(int imageId)
    {
        return imageId > 0;
    }

    private void ExecuteToggleItemSelection(GalleryTileSelectionRequest? request)
    {
        if (request == null)
        {
            return;
        }

        this.selectionController.ToggleFromCheckbox(request.ImageId, request.IsCtrlPressed, request.IsShiftPressed);
    }

    private void ExecuteOpenItemDetails(int imageId)
    {
        if (imageId <= 0)
        {
            return;
        }

        this.ItemDetailsRequested?.Invoke(this, imageId);
    }

    private void ExecuteSelectRange(int imageId)
    {
        if (imageId <= 0)
        {
            return;
        }

        // Acts as a Shift click without Ctrl, so it extends from the current anchor, or starts a
        // new one-item selection if there is none.
        this.selectionController.ToggleFromCheckbox(imageId, false, true);
    }

    private void SelectionController_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The controller raises all three of these names in every notification round, so
        // NotifySelectionChanged here runs three times per change.
        if (string.Equals(e.PropertyName, nameof(GallerySelectionController.SelectedCount), StringComparison.Ordinal) ||
            string.Equals(e.PropertyName, nameof(GallerySelectionController.HasSelection), StringComparison.Ordinal) ||
            string.Equals(e.PropertyName, nameof(GallerySelectionController.SelectedIds), StringComparison.Ordinal))
        {
            this.NotifySelectionChanged();
        }
    }

    private void NotifySelectionChanged()
    {
        this.OnPropertyChanged(nameof(SelectedCount));
        this.OnPropertyChanged(nameof(HasSelection));
        this.OnPropertyChanged(nameof(SelectionSummaryText));
        this.OnPropertyChanged(nameof(SelectionToolbarVisibility));
        this.OnPropertyChanged(nameof(SelectedIds));
        // CanExecute is refreshed after the properties so that bound buttons re-query against the
        // new selection.
        this.NotifySelectionCommandCanExecuteChanged();
    }

    private bool CanExecuteOpenSelection()
    {
        // Open is enabled only for exactly one selected item.
        return this.SelectedCount == 1;
    }

    private bool CanExecuteClearSelection()
    {
        return this.HasSelection;
    }

    private bool CanExecuteBatchSelectionCommand()
    {
        return this.HasSelection;
    }

    private void ExecuteOpenSelection()
    {
        this.RaiseSelectionCommandRequested(GallerySelectionCommandKind.Open);
    }

    private void ExecuteClearSelection()
    {
        // Clears before raising the event, so subscribers receive an empty id list for
        // ClearSelection.
        this.selectionController.ClearSelection();
        this.RaiseSelectionCommandRequested(GallerySelectionCommandKind.ClearSelection);
    }

    private void ExecuteTagSelection()
    {
        this.RaiseSelectionCommandRequested(GallerySelectionCommandKind.Tag);
    }

    private void ExecutePrintSelection()
    {
        this.RaiseSelectionCommandRequested(GallerySelectionCommandKind.Print);
    }

    private void ExecuteRotateLeftSelection()
    {
        this.RaiseSelectionCommandRequested(GallerySelectionCommandKind.RotateLeft);
    }

    private void ExecuteRotateRightSelection()
    {
        this.RaiseSelectionCommandRequested(GallerySelectionCommandKind.RotateRight);
    }

    private void ExecuteCopyToFolderSelection()
    {
        this.RaiseSelectionCommandRequested(GallerySelectionCommandKind.CopyToFolder);
    }

    private void RaiseSelectionCommandRequested(GallerySelectionCommandKind commandKind)
    {
        // The controller builds a new ordered list on every read, so each event gets its own
        // read-only list.
        IReadOnlyList<int> selectedIds = this.selectionController.SelectedIds;
        GallerySelectionCommandRequestedEventArgs args = new GallerySelectionCommandRequestedEventArgs(commandKind, selectedIds);
        this.SelectionCommandRequested?.Invoke(this, args);
    }

    private void NotifySelectionCommandCanExecuteChanged()
    {
        // Refreshes all ten commands, including ones whose predicates do not depend on selection.
        this.ToggleItemSelectionCommand.NotifyCanExecuteChanged();
        this.OpenItemDetailsCommand.NotifyCanExecuteChanged();
        this.SelectRangeCommand.NotifyCanExecuteChanged();
        this.OpenSelectionCommand.NotifyCanExecuteChanged();
        this.ClearSelectionCommand.NotifyCanExecuteChanged();
        this.TagSelectionCommand.NotifyCanExecuteChanged();
        this.PrintSelectionCommand.NotifyCanExecuteChanged();
        this.RotateLeftSelectionCommand.NotifyCanExecuteChanged();
        this.RotateRightSelectionCommand.NotifyCanExecuteChanged();
        this.CopyToFolderSelectionCommand.NotifyCanExecuteChanged();
    }
}

/// <summary>
/// Immutable parameter for ToggleItemSelectionCommand that carries the tile id and modifier state.
/// When both flags are set, the controller gives Shift precedence over Ctrl.
/// </summary>
public sealed class GalleryTileSelectionRequest
{
    public GalleryTileSelectionRequest(int imageId, bool isCtrlPressed, bool isShiftPressed)
    {
        this.ImageId = imageId;
        this.IsCtrlPressed = isCtrlPressed;
        this.IsShiftPressed = isShiftPressed;
    }

    public int ImageId { get; }

    public bool IsCtrlPressed { get; }

    public bool IsShiftPressed { get; }
}
