/*
 * Code-behind for a gallery page that turns a navigation parameter (a search filter, a tag request
 * or a person request) into a filter, records it in a shared navigation context, and loads the
 * gallery in two stages: first a snapshot of group headers and counts, then a flat data source
 * that loads images on demand. Tile clicks from the gallery control go to the view model's
 * selection command, and the resulting selected ids are pushed back to the control. Batch commands
 * look up the selected ids in the database and pass the results to a batch action service. The
 * breadcrumb and the name passed to the details page are chosen in the same order: tag request,
 * then person request, then the context's filter display name. One cancellation token source is
 * replaced on every load and cancelled on navigation away, and a version counter stops an older
 * info bar timer from closing a newer message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using SyreTo.Core.DataBase;
using SyreTo.Core.Models;
using SyreTo.Core.Models.Gallery;
using SyreTo.Core.Services;
using SyreTo.Core.Services.Search;
using SyreTo.Winui3.Models;
using SyreTo.Winui3.Services;
using SyreTo.Winui3.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace SyreTo.Winui3.Views;

public sealed partial class GalleryV2Page : Page
{
    private readonly ISearchService searchService;
    private readonly LiveGalleryManager liveGalleryManager;
    private readonly IGalleryBatchActionService galleryBatchActionService;
    private readonly DatabaseService databaseService;
    private readonly GalleryNavigationContext galleryNavigationContext;
    public GalleryV2ViewModel ViewModel { get; }
    /// <summary>
    /// Owned by InitializeAsync, which replaces it on every load; OnNavigatedFrom also cancels it.
    /// An older load still awaiting its snapshot then returns before it writes to the view model.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// Incremented for each shown message and on navigation away. A hide timer only closes the info
    /// bar if the counter still equals the value it captured. Example: message A gets 1 and message
    /// B gets 2 a second later, so A's timer sees 2 and leaves B open.
    /// </summary>
    private int tagInfoBarMessageVersion;
    /// <summary>
    /// Both are set from the navigation parameter with an as cast, so each is null unless the
    /// parameter has that type. Both are cleared when leaving the page or when the All Photos link
    /// is clicked.
    /// </summary>
    private TagGalleryNavigationRequest? activeTagNavigation;
    private PersonGalleryNavigationRequest? activePersonNavigation;

    public GalleryV2Page()
    {
        ViewModel = App.GetService<GalleryV2ViewModel>();
        searchService = App.GetService<ISearchService>();
        liveGalleryManager = App.GetService<LiveGalleryManager>();
        galleryBatchActionService = App.GetService<IGalleryBatchActionService>();
        databaseService = App.GetService<DatabaseService>();
        galleryNavigationContext = App.GetService<GalleryNavigationContext>();
        // InitializeComponent has to run before the subscriptions below, because it creates the
        // named GalleryView element they attach to.
        InitializeComponent();

        GalleryView.TileSelectionRequested += GalleryView_TileSelectionRequested;
        GalleryView.VisibleImageIdsChanged += GalleryView_VisibleImageIdsChanged;
        ViewModel.SelectionCommandRequested += ViewModel_SelectionCommandRequested;
        ViewModel.ItemDetailsRequested += ViewModel_ItemDetailsRequested;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogInformation("[GalleryV2] Page navigated to — starting initialization.", nameof(OnNavigatedTo));
        activeTagNavigation = e.Parameter as TagGalleryNavigationRequest;
        activePersonNavigation = e.Parameter as PersonGalleryNavigationRequest;
        // The breadcrumb is computed before ApplyNavigationContext. For a plain SearchFilter
        // parameter, it therefore shows the display name the shared context held before this
        // navigation.
        UpdateBreadcrumb();
        var initialFilter = ResolveInitialNavigationFilter(e.Parameter);
        ApplyNavigationContext(initialFilter);
        // InitializeAsync is async void, so this call does not wait for the load. Failures are
        // caught and logged inside it.
        InitializeAsync(initialFilter);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        cts?.Cancel();
        // Bumping the version makes any pending hide timer a no-op, so it cannot touch the info
        // bar after the page is left.
        tagInfoBarMessageVersion++;
        TagResultInfoBar.IsOpen = false;
        activeTagNavigation = null;
        activePersonNavigation = null;
        GalleryView.CancelLoad();
        SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogInformation("[GalleryV2] Page navigated from — load cancelled.", nameof(OnNavigatedFrom));
    }

    private void BreadcrumbAllPhotosLink_Click(object sender, RoutedEventArgs e)
    {
        activeTagNavigation = null;
        activePersonNavigation = null;
        // A null filter resets the shared context to its default. InitializeAsync(null) then loads
        // the unfiltered, day-grouped gallery.
        ApplyNavigationContext(null);
        UpdateBreadcrumb();
        InitializeAsync(null);
    }

    /// <summary>
    /// Checks run in priority order: a tag with a positive id, then a person with a positive id,
    /// then the context's display name unless it is blank or "All Photos" (case-insensitive). When
    /// nothing matches, all three breadcrumb elements are collapsed. Example: a tag request with
    /// TagId 0 falls through to the later checks.
    /// </summary>
    private void UpdateBreadcrumb()
    {
        if (activeTagNavigation != null && activeTagNavigation.TagId > 0)
        {
            BreadcrumbAllPhotosLink.Visibility = Visibility.Visible;
            BreadcrumbSeparatorText.Visibility = Visibility.Visible;
            BreadcrumbTagText.Visibility = Visibility.Visible;
            BreadcrumbTagText.Text = "Tag: " + activeTagNavigation.TagName;
            return;
        }

        if (activePersonNavigation != null && activePersonNavigation.PersonId > 0)
        {
            BreadcrumbAllPhotosLink.Visibility = Visibility.Visible;
            BreadcrumbSeparatorText.Visibility = Visibility.Visible;
            BreadcrumbTagText.Visibility = Visibility.Visible;
            BreadcrumbTagText.Text = "Person: " + activePersonNavigation.PersonName;
            return;
        }

        var filterDisplayName = galleryNavigationContext.FilterDisplayName;
        if (!string.IsNullOrWhiteSpace(filterDisplayName) && !string.Equals(filterDisplayName, "All Photos", StringComparison.OrdinalIgnoreCase))
        {
            BreadcrumbAllPhotosLink.Visibility = Visibility.Visible;
            BreadcrumbSeparatorText.Visibility = Visibility.Visible;
            BreadcrumbTagText.Visibility = Visibility.Visible;
            BreadcrumbTagText.Text = filterDisplayName;
            return;
        }

        BreadcrumbAllPhotosLink.Visibility = Visibility.Collapsed;
        BreadcrumbSeparatorText.Visibility = Visibility.Collapsed;
        BreadcrumbTagText.Visibility = Visibility.Collapsed;
    }

    private void GalleryView_TileSelectionRequested(object? sender, SyreTo.Winui3.Controls.GallerySelectionInteractionEventArgs e)
    {
        var selectionStopwatch = Stopwatch.StartNew();
        // For shift-click range selection, the view model is given the control's current visible
        // order before the command runs, so the range is measured over what is actually shown.
        if (e.IsShiftPressed)
        {
            ViewModel.UpdateVisibleItems(GalleryView.GetCurrentVisibleIds());
        }

        var request = new GalleryTileSelectionRequest(e.ImageId, e.IsCtrlPressed, e.IsShiftPressed);
        SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogInformation($"[GalleryV2] Page received selection request: id={e.ImageId} ctrl={e.IsCtrlPressed} shift={e.IsShiftPressed}", nameof(GalleryView_TileSelectionRequested));
        if (ViewModel.ToggleItemSelectionCommand is System.Windows.Input.ICommand command)
        {
            command.Execute(request);
        }
        // After the command changes the view model's selection, the full selected set is pushed
        // back so the tiles match it.
        GalleryView.SetSelectedImageIds(ViewModel.SelectedIds);
        SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogInformation($"[GalleryV2] Page applied selection: selectedCount={ViewModel.SelectedCount} cpuMs={selectionStopwatch.ElapsedMilliseconds}", nameof(GalleryView_TileSelectionRequested));
        LogSelectionAfterNextRender(selectionStopwatch, e.ImageId, ViewModel.SelectedCount);
    }

    /// <summary>
    /// Measures the time from the click to the next rendered frame. The variable is declared null
    /// first so the lambda can unsubscribe itself on its first call, which makes it log exactly
    /// once.
    /// </summary>
    private void LogSelectionAfterNextRender(Stopwatch selectionStopwatch, int imageId, int selectedCount)
    {
        EventHandler<object>? renderingHandler = null;
        renderingHandler = (_, _) =>
        {
            CompositionTarget.Rendering -= renderingHandler;
            selectionStopwatch.Stop();
            SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogInformation($"[GalleryV2] Selection rendered on screen: id={imageId} selectedCount={selectedCount} totalMs={selectionStopwatch.ElapsedMilliseconds}", nameof(LogSelectionAfterNextRender));
        };
        CompositionTarget.Rendering += renderingHandler;
    }

    private void GalleryView_VisibleImageIdsChanged(object? sender, IReadOnlyList<int> e)
    {
        ViewModel.UpdateVisibleItems(e);
        // The filtered count becomes the number of visible ids, replacing the snapshot total that
        // InitializeAsync set. Selection is reapplied because the set of shown tiles has changed.
        ViewModel.FilteredImageCount = e.Count;
        GalleryView.SetSelectedImageIds(ViewModel.SelectedIds);
    }

    private void ViewModel_ItemDetailsRequested(object? sender, int imageId)
    {
        // The current state is stored again with a freshly resolved display name. The context and
        // the details request then carry the same collection name.
        var state = galleryNavigationContext.GetState();
        var displayName = ResolveCurrentDisplayNameForDetailsNavigation();
        galleryNavigationContext.SetState(state, displayName);
        galleryNavigationContext.SetCurrentImage(imageId);
        var request = new PhotoDetailsNavigationRequest { ImageId = imageId, CollectionDisplayName = displayName };
        Frame.Navigate(typeof(PhotoDetailsPage), request);
    }

    /// <summary>
    /// Uses the same tag-then-person order as the breadcrumb, then the visible breadcrumb text
    /// unless it is "All Photos", then the context name, and finally the literal "All Photos".
    /// </summary>
    private string ResolveCurrentDisplayNameForDetailsNavigation()
    {
        if (activeTagNavigation != null && activeTagNavigation.TagId > 0)
        {
            return "Tag: " + activeTagNavigation.TagName;
        }

        if (activePersonNavigation != null && activePersonNavigation.PersonId > 0)
        {
            return "Person: " + activePersonNavigation.PersonName;
        }

        if (BreadcrumbTagText.Visibility == Visibility.Visible
            && !string.IsNullOrWhiteSpace(BreadcrumbTagText.Text)
            && !string.Equals(BreadcrumbTagText.Text, "All Photos", StringComparison.OrdinalIgnoreCase))
        {
            return BreadcrumbTagText.Text;
        }

        var filterDisplayName = galleryNavigationContext.FilterDisplayName;
        if (!string.IsNullOrWhiteSpace(filterDisplayName))
        {
            return filterDisplayName;
        }

        return "All Photos";
    }

    /// <summary>
    /// A null filter resets the context. Otherwise the name comes from the tag or person request,
    /// then from the existing context name. When that name is blank, "All Photos" is used, so a
    /// SearchFilter parameter with a blank context name is stored as "All Photos".
    /// </summary>
    private void ApplyNavigationContext(SearchFilter? initialFilter)
    {
        if (initialFilter == null)
        {
            galleryNavigationContext.ResetToDefault();
            return;
        }

        var displayName = galleryNavigationContext.FilterDisplayName;
        if (activeTagNavigation != null && activeTagNavigation.TagId > 0)
        {
            displayName = "Tag: " + activeTagNavigation.TagName;
        }
        else if (activePersonNavigation != null && activePersonNavigation.PersonId > 0)
        {
            displayName = "Person: " + activePersonNavigation.PersonName;
        }
        else if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = "All Photos";
        }

        galleryNavigationContext.SetState(initialFilter, displayName);
    }

    private async void ViewModel_SelectionCommandRequested(object? sender, GallerySelectionCommandRequestedEventArgs e)
    {
        // Clearing the selection is handled locally and does not need a XamlRoot. The control's
        // selection is cleared, then re-synced from the view model.
        if (e.CommandKind == GallerySelectionCommandKind.ClearSelection)
        {
            GalleryView.ClearSelection();
            GalleryView.SetSelectedImageIds(ViewModel.SelectedIds);
            return;
        }

        // Guard: only execute if XamlRoot is available.
        if (this.XamlRoot == null) return;

        var selectedIds = e.SelectedIds;
        var selectedItems = await ResolveSelectedItemsAsync(selectedIds);
        // A single selected image becomes the target id. Zero or several selected images give
        // null.
        int? targetImageId = selectedIds.Count == 1 ? selectedIds[0] : null;
        // ShowTagResultMessage is passed as a callback, so the batch service can report results
        // through this page's info bar.
        var request = new GalleryBatchActionRequest(e.CommandKind, selectedItems, targetImageId, Frame, this.XamlRoot, ShowTagResultMessage);
        await galleryBatchActionService.ExecuteAsync(request);
    }

    private void ShowTagResultMessage(string message)
    {
        // A blank message is ignored, and whatever the info bar currently shows stays as it is.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // The new version is captured before the delayed hide starts, so only the latest message's
        // timer closes the bar.
        tagInfoBarMessageVersion++;
        var messageVersion = tagInfoBarMessageVersion;
        TagResultInfoBar.Message = message;
        TagResultInfoBar.IsOpen = true;
        _ = HideTagResultMessageAfterDelayAsync(messageVersion);
    }

    private async Task HideTagResultMessageAfterDelayAsync(int messageVersion)
    {
        // The bar stays open three seconds after the latest message.
        await Task.Delay(TimeSpan.FromSeconds(3));
        if (tagInfoBarMessageVersion != messageVersion)
        {
            return;
        }

        TagResultInfoBar.IsOpen = false;
    }

    /// <summary>
    /// An empty id list returns an empty list without querying the database. Result order follows
    /// what the database returns, and ids it does not return are absent. On an exception, the error
    /// is logged and the items built before it are returned.
    /// </summary>
    private async Task<List<GalleryImageDisplayModel>> ResolveSelectedItemsAsync(IReadOnlyList<int> imageIds)
    {
        var items = new List<GalleryImageDisplayModel>();
        if (imageIds.Count == 0)
        {
            return items;
        }

        try
        {
            var images = await databaseService.GetImagesByIdsAsync(imageIds, CancellationToken.None);
            foreach (var image in images)
            {
                items.Add(new GalleryImageDisplayModel(image.Id, string.Empty) { OriginalFileNameAndPath = image.FullPath });
            }
        }
        catch (Exception ex)
        {
            SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogError("[GalleryV2] Failed to resolve selected items: " + ex.Message, nameof(ResolveSelectedItemsAsync));
        }

        return items;
    }

    private void GalleryV2Page_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Escape only clears the selection when one exists. Only then is the key marked handled;
        // otherwise it continues routing.
        if (e.Key == Windows.System.VirtualKey.Escape && ViewModel.HasSelection)
        {
            (ViewModel.ClearSelectionCommand as System.Windows.Input.ICommand)?.Execute(null);
            e.Handled = true;
        }
    }

    private SearchFilter? ResolveInitialNavigationFilter(object? navigationParameter)
    {
        // A SearchFilter parameter is checked first and edited through Clone() rather than
        // directly. A GroupBy of None becomes Day, because the snapshot needs day groups for its
        // headers, and ThumbnailsOnly is always forced on.
        if (navigationParameter is SearchFilter searchFilter)
        {
            var filter = searchFilter.Clone();
            if (filter.GroupBy == GroupingMode.None)
            {
                filter.GroupBy = GroupingMode.Day;
            }
            filter.ThumbnailsOnly = true;
            SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogInformation("[GalleryV2] SearchFilter navigation parameter detected.", nameof(ResolveInitialNavigationFilter));
            return filter;
        }

        if (navigationParameter is PersonGalleryNavigationRequest personRequest)
        {
            // A person request with a non-positive id yields null, which leads to the default All
            // Photos load.
            if (personRequest.PersonId <= 0)
            {
                return null;
            }

            var personFilter = new SearchFilter
            {
                GroupBy = GroupingMode.Day,
                ThumbnailsOnly = true,
                PersonIds = new[] { personRequest.PersonId }
            };
            SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogInformation($"[GalleryV2] Person filter navigation PersonId={personRequest.PersonId} Name='{personRequest.PersonName}'.", nameof(ResolveInitialNavigationFilter));
            return personFilter;
        }

        // A parameter of any other type, or a tag request with a non-positive id, also yields
        // null.
        if (navigationParameter is not TagGalleryNavigationRequest tagRequest || tagRequest.TagId <= 0)
        {
            return null;
        }

        var tagFilter = new SearchFilter
        {
            GroupBy = GroupingMode.Day,
            ThumbnailsOnly = true,
            TagIds = new[] { tagRequest.TagId }
        };
        SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogInformation($"[GalleryV2] Tag filter navigation TagId={tagRequest.TagId} Name='{tagRequest.TagName}'.", nameof(ResolveInitialNavigationFilter));
        return tagFilter;
    }

    /// <summary>
    /// This handler only logs the click.
    /// </summary>
    private void BtnGallerySlideshow_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogInformation("[GalleryV2] Slideshow command invoked.", nameof(BtnGallerySlideshow_Click));
    }

    private async void InitializeAsync(SearchFilter? initialFilter = null)
    {
        // The previous source is cancelled before it is disposed, so an earlier load still
        // awaiting its snapshot sees cancellation. Each load then works with its own token.
        cts?.Cancel();
        cts?.Dispose();
        cts = new CancellationTokenSource();
        var token = cts.Token;

        try
        {
            SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogInformation("[GalleryV2] Snapshot load started.", nameof(InitializeAsync));

            var filter = initialFilter ?? new SearchFilter { GroupBy = GroupingMode.Day, ThumbnailsOnly = true };

            // Step 1 — Fast snapshot query: get group headers only, no image loading.
            var snapshot = await searchService.GetGallerySnapshotAsync(filter, token);

            SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogInformation(
                $"[GalleryV2] Snapshot loaded: groups={snapshot.Groups.Count}, totalImages={snapshot.TotalImageCount}",
                nameof(InitializeAsync));

            // A newer load or navigation away may have cancelled this one while the snapshot was
            // loading. In that case it returns before changing the view model.
            if (token.IsCancellationRequested) return;

            // Update ViewModel totals immediately so toolbar shows correct count from the very first frame.
            ViewModel.TotalImageCount = snapshot.TotalImageCount;
            ViewModel.FilteredImageCount = snapshot.TotalImageCount;
            var libraryTotal = liveGalleryManager.TelemetryService?.DatabaseStats?.TotalMediaItems ?? 0;
            // The library total comes from the telemetry statistics when they report a positive
            // count; otherwise the snapshot total is used. Example: with no telemetry, the value
            // is 0, so the snapshot's 1234 is used and the status reads "1,234 photos" under N0
            // formatting, with separators that depend on the culture.
            ViewModel.LibraryTotalImageCount = libraryTotal > 0 ? libraryTotal : snapshot.TotalImageCount;
            ViewModel.StatusText = $"{snapshot.TotalImageCount:N0} photos";

            // Step 2 — Create progressive data source: sessions are loaded on demand.
            var thumbnailDirectory = liveGalleryManager.LiveGallerySettings.Directory_Thumbnails;
            // The data source loads a flat, ungrouped sequence, so GroupBy is forced to None while
            // all other criteria are carried over; grouping comes only from the
            // snapshot's group headers.
            var progressResetFilter = filter.Clone();
            progressResetFilter.GroupBy = GroupingMode.None;
            progressResetFilter.ThumbnailsOnly = true;
            var dataSource = new Gallery.FlatGalleryDataSource(searchService, progressResetFilter, thumbnailDirectory, snapshot.TotalImageCount);
            // The data source is attached before the timeline groups and the initial load are set.
            GalleryView.SetDataSource(dataSource);

            // Step 3 — Set timeline navigator from group headers (fast — no image data).
            GalleryView.SetTimelineGroups(snapshot.Groups, snapshot.TotalImageCount);

            // Step 4 — Pre-load the first 200 images so the viewport opens immediately.
            const int InitialPageSize = 200;
            // Starts loading at index 0 with a page size of 200.
            dataSource.ScheduleLoad(0, InitialPageSize);

            SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogInformation(
                $"[GalleryV2] Page initialization complete.",
                nameof(InitializeAsync));
        }
        catch (OperationCanceledException)
        {
            SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogInformation("[GalleryV2] Page initialization cancelled.", nameof(InitializeAsync));
        }
        catch (Exception ex)
        {
            SyreTo.Core.Logging.LiveGalleryLogger.Instance?.LogError($"[GalleryV2] Page initialization failed: {ex.Message}", nameof(InitializeAsync));
            ViewModel.StatusText = "Failed to load gallery.";
        }
    }

    private void GalleryView_ImageInvoked(object? sender, int imageId)
    {
        // Invoking an image goes through the view model's details command rather than navigating
        // from here.
        ViewModel.OpenItemDetailsCommand.Execute(imageId);
    }
}
