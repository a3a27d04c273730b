using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreTo.Core.DataBase;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Winui3.Models;

namespace SyreTo.Winui3.ViewModels;

/// <summary>
/// Drives the Tags Manager page: loads non-private tags with photo counts, supports adding, renaming,
/// deleting, merging, and filtering/sorting tags. System tags are displayed separately.
/// </summary>
public sealed class TagsViewModel : ObservableObject
{
    private readonly DatabaseService _databaseService;
    private readonly ILiveGalleryLogger _logger;
    private readonly List<TagListItemModel> _allTags;

    private bool _isDuplicateName;
    private bool _isLoading;
    private string _newTagName = string.Empty;
    private string _filterText = string.Empty;
    private bool _sortByPhotoCountDescending;

    /// <summary>Initializes a new instance of the <see cref="TagsViewModel"/> class.</summary>
    /// <param name="databaseService">Provides access to tag data.</param>
    /// <param name="logger">Logger for diagnostics and error reporting.</param>
    /// <exception cref="ArgumentNullException">Thrown when any dependency is <see langword="null" />.</exception>
    public TagsViewModel(DatabaseService databaseService, ILiveGalleryLogger logger)
    {
        ArgumentNullException.ThrowIfNull(databaseService, nameof(databaseService));
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));

        _databaseService = databaseService;
        _logger = logger;
        _allTags = new List<TagListItemModel>();

        AddTagCommand = new AsyncRelayCommand(AddTagAsync, CanAddTag);
        DeleteTagCommand = new AsyncRelayCommand<TagListItemModel?>(DeleteTagAsync, CanManageTag);
        RenameTagCommand = new AsyncRelayCommand<RenameTagRequest?>(RenameTagAsync, CanRenameTag);
        MergeTagsCommand = new AsyncRelayCommand<MergeTagsRequest?>(MergeTagsAsync, CanMergeTags);
    }

    /// <summary>Tags visible in user-editable list.</summary>
    public ObservableCollection<TagListItemModel> Tags { get; } = new();

    /// <summary>
    /// Draft name for a new tag.
    /// </summary>
    public string NewTagName
    {
        get => _newTagName;
        set
        {
            if (SetProperty(ref _newTagName, value))
            {
                OnNewTagNameChanged(value);
            }
        }
    }

    /// <summary>
    /// True when the draft name matches an existing tag (case-insensitive).
    /// </summary>
    public bool IsDuplicateName
    {
        get => _isDuplicateName;
        set => SetProperty(ref _isDuplicateName, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether tags are currently loading.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (SetProperty(ref _isLoading, value))
            {
                OnIsLoadingChanged(value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the current filter text. Filters visible tags by name.
    /// </summary>
    public string FilterText
    {
        get => _filterText;
        set
        {
            if (SetProperty(ref _filterText, value))
            {
                ApplyFiltersAndSorting();
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether tags are sorted by photo count descending.
    /// When true, sorts by photo count descending then by name. When false, sorts by name.
    /// </summary>
    public bool SortByPhotoCountDescending
    {
        get => _sortByPhotoCountDescending;
        set
        {
            if (SetProperty(ref _sortByPhotoCountDescending, value))
            {
                ApplyFiltersAndSorting();
            }
        }
    }

    /// <summary>
    /// Gets the formatted header string for the tags section, e.g., "Tags (0)" or "Tags (17)".
    /// </summary>
    public string TagsHeaderText
    {
        get
        {
            // The header counts both visible sections after filtering; for example, 3 user tags
            // and 2 system tags give "Tags (5)".
            int visibleCount = Tags.Count + SystemPublicTags.Count;
            return $"Tags ({visibleCount})";
        }
    }

    /// <summary>
    /// Gets the header string for the user tags section, e.g., "User Tags (3)".
    /// </summary>
    public string UserTagsHeaderText => $"User Tags ({Tags.Count})";

    /// <summary>
    /// Gets the header string for the system/public tags section, e.g., "System Tags (2)".
    /// </summary>
    public string SystemPublicTagsHeaderText => $"System Tags ({SystemPublicTags.Count})";

    /// <summary>
    /// Gets a value indicating whether there are no tags loaded.
    /// </summary>
    public bool HasNoTags => Tags.Count == 0 && SystemPublicTags.Count == 0;

    /// <summary>
    /// Gets a value indicating whether the empty state should be shown.
    /// </summary>
    public bool ShowEmptyState => Tags.Count == 0 && SystemPublicTags.Count == 0 && !IsLoading;

    /// <summary>
    /// Gets a value indicating whether the system/public tags section should be shown.
    /// </summary>
    public bool HasSystemPublicTags => SystemPublicTags.Count > 0;

    /// <summary>System tags and other non-manageable tags displayed separately.</summary>
    public ObservableCollection<TagListItemModel> SystemPublicTags { get; } = new();

    /// <summary>Gets the command that adds a new tag from <see cref="NewTagName"/>.</summary>
    public IAsyncRelayCommand AddTagCommand { get; }

    /// <summary>Gets the command that deletes the selected tag.</summary>
    public IAsyncRelayCommand<TagListItemModel?> DeleteTagCommand { get; }

    /// <summary>Gets the command that renames the selected tag.</summary>
    public IAsyncRelayCommand<RenameTagRequest?> RenameTagCommand { get; }

    /// <summary>Gets the command that merges one tag into another.</summary>
    public IAsyncRelayCommand<MergeTagsRequest?> MergeTagsCommand { get; }

    /// <summary>
    /// Loads all non-private tags with photo counts from the database.
    /// </summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // ConfigureAwait(true) keeps the code after this await, including the updates to the
            // observable collections, on the thread that started the load.
            List<TagPhotoCountRow> rows = await _databaseService
                .GetNonPrivateTagsWithPhotoCountsAsync()
                .ConfigureAwait(true);

            // _allTags is cleared only after the fetch succeeds, so if the load fails the
            // previously loaded tags stay in place.
            _allTags.Clear();
            foreach (TagPhotoCountRow row in rows)
            {
                TagListItemModel tag = new()
                {
                    TagId = row.TagId,
                    Name = row.Name,
                    TagType = row.TagType,
                    Designation = row.Designation,
                    PhotoCount = row.PhotoCount,
                };

                _allTags.Add(tag);
            }

            ApplyFiltersAndSorting();

            // This count covers user tags that pass the current filter, not every row that was
            // loaded.
            _logger.LogInformation(
                $"TagsViewModel: Loaded {Tags.Count} non-private tags with photo counts.");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "TagsViewModel: Failed to load tags.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Returns the currently loaded tag with the given name (case-insensitive), or <see langword="null" />
    /// when there is no match.
    /// </summary>
    public TagListItemModel? FindTagByNameIgnoreCase(string tagName)
    {
        // A null, empty or whitespace name returns null without scanning. The search covers all
        // loaded tags, including those hidden by the current filter.
        if (string.IsNullOrWhiteSpace(tagName))
        {
            return null;
        }

        string trimmed = tagName.Trim();

        return _allTags.FirstOrDefault(
            tag => string.Equals(tag.Name, trimmed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns manageable tags for merge selection UI.
    /// </summary>
    public IReadOnlyList<TagListItemModel> GetManageableTags()
    {
        // Manageable tags come from all loaded tags, not only the filtered ones, and are ordered
        // by name with ordinal case-insensitive comparison.
        return _allTags
            .Where(tag => tag.CanManage)
            .OrderBy(tag => tag.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Determines whether the add command can execute based on the draft name state.
    /// </summary>
    /// <returns><see langword="true" /> when the draft name is valid; otherwise <see langword="false" />.</returns>
    private bool CanAddTag() =>
        !string.IsNullOrWhiteSpace(NewTagName) && !IsDuplicateName;

    /// <summary>
    /// Attempts to create and persist a new tag using the draft name.
    /// </summary>
    private async Task AddTagAsync()
    {
        string trimmedName = NewTagName.Trim();
        if (string.IsNullOrWhiteSpace(trimmedName))
        {
            return;
        }

        // The add command's can-execute state may be stale, so the duplicate check is repeated
        // against the loaded tags before the database is touched.
        if (_allTags.Any(tag => string.Equals(tag.Name, trimmedName, StringComparison.OrdinalIgnoreCase)))
        {
            IsDuplicateName = true;
            return;
        }

        try
        {
            TagEntity? created = await _databaseService.TryCreateTagAsync(
                trimmedName,
                TagType.Custom).ConfigureAwait(true);

            // A null result from TryCreateTagAsync is handled as a name clash found by the
            // database, for example a tag added elsewhere since the last load, and is shown
            // through the same duplicate flag.
            if (created is null)
            {
                IsDuplicateName = true;
                return;
            }

            TagListItemModel newTag = new()
            {
                TagId = created.Id,
                Name = created.Name,
                TagType = created.TagType,
                Designation = created.Designation,
                PhotoCount = 0,
            };

            // The new tag starts with a photo count of 0 and is added locally without a reload.
            // NewTagName is cleared before IsDuplicateName is reset, because clearing the name
            // recomputes the flag and it would otherwise be overwritten.
            _allTags.Add(newTag);
            NewTagName = string.Empty;
            IsDuplicateName = false;
            ApplyFiltersAndSorting();

            _logger.LogInformation(
                $"TagsViewModel: Added tag '{created.Name}' (Id={created.Id}).");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"TagsViewModel: Failed to create tag '{trimmedName}'.");
        }
    }

    /// <summary>
    /// Determines whether the supplied tag can be deleted or renamed.
    /// </summary>
    /// <param name="tag">Tag selected for management.</param>
    /// <returns><see langword="true" /> when the tag is manageable; otherwise <see langword="false" />.</returns>
    private bool CanManageTag(TagListItemModel? tag) => tag?.CanManage == true;

    /// <summary>
    /// Deletes the specified tag from the database and updates the local collections.
    /// </summary>
    /// <param name="tag">Tag to delete.</param>
    private async Task DeleteTagAsync(TagListItemModel? tag)
    {
        if (tag is null)
        {
            return;
        }

        bool deleted = await _databaseService.DeleteTagAsync(tag.TagId).ConfigureAwait(true);
        if (!deleted)
        {
            return;
        }

        // The tag is matched by TagId rather than by reference, so a tag object from an earlier
        // load can still remove the current entry.
        TagListItemModel? existing = _allTags.FirstOrDefault(item => item.TagId == tag.TagId);
        if (existing is not null)
        {
            _allTags.Remove(existing);
        }

        ApplyFiltersAndSorting();
    }

    /// <summary>
    /// Determines whether a rename request can execute for the specified tag.
    /// </summary>
    /// <param name="request">Rename request payload.</param>
    /// <returns><see langword="true" /> when renaming can proceed; otherwise <see langword="false" />.</returns>
    private bool CanRenameTag(RenameTagRequest? request) =>
        request?.Tag is not null &&
        request.Tag.CanManage &&
        !string.IsNullOrWhiteSpace(request.NewName);

    /// <summary>
    /// Renames the tag in the database and updates the local collections.
    /// </summary>
    /// <param name="request">Rename request payload.</param>
    private async Task RenameTagAsync(RenameTagRequest? request)
    {
        if (request?.Tag is null)
        {
            return;
        }

        string requestedName = request.NewName.Trim();
        if (string.IsNullOrWhiteSpace(requestedName))
        {
            return;
        }

        bool updated = await _databaseService.UpdateTagAsync(
            request.Tag.TagId,
            requestedName,
            tagType: null).ConfigureAwait(true);

        if (!updated)
        {
            return;
        }

        // The name is changed on the request's own object after the database update. When that
        // object is an entry of _allTags, the lists pick up the new name at the next filter pass.
        // There is no local duplicate check here; only UpdateTagAsync's result decides whether the
        // rename succeeded.
        request.Tag.Name = requestedName;
        ApplyFiltersAndSorting();
    }

    /// <summary>
    /// Determines whether a merge request is valid.
    /// </summary>
    /// <param name="request">Merge request payload.</param>
    /// <returns><see langword="true" /> when merge can proceed; otherwise <see langword="false" />.</returns>
    private bool CanMergeTags(MergeTagsRequest? request) =>
        request?.SourceTag is not null &&
        request.TargetTag is not null &&
        request.SourceTag.TagId != request.TargetTag.TagId;

    /// <summary>
    /// Merges source tag assignments into target and removes the source tag.
    /// </summary>
    /// <param name="request">Merge request payload.</param>
    private async Task MergeTagsAsync(MergeTagsRequest? request)
    {
        if (request?.SourceTag is null || request.TargetTag is null)
        {
            return;
        }

        int sourceTagId = request.SourceTag.TagId;
        int targetTagId = request.TargetTag.TagId;

        List<int> imageIds = await _databaseService
            .GetImageIdsByTagAsync(sourceTagId)
            .ConfigureAwait(true);

        // Source assignments are copied onto the target before the source is deleted; reversing
        // these two steps would drop the image list the target needs. The results of these three
        // database calls are not checked, so a later step runs even if an earlier one reports
        // failure.
        await _databaseService.BulkTagImagesAsync(targetTagId, imageIds).ConfigureAwait(true);
        await _databaseService.DeleteTagAsync(sourceTagId).ConfigureAwait(true);

        // A null or blank NameToKeep keeps the target's current name; only a non-blank value
        // renames the target after the merge.
        string nameToKeep = request.NameToKeep?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(nameToKeep))
        {
            await _databaseService
                .UpdateTagAsync(targetTagId, nameToKeep, tagType: null)
                .ConfigureAwait(true);
        }

        // Merge reloads everything from the database instead of patching _allTags, so photo counts
        // for the target and the removal of the source both come from stored data.
        await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Evaluates duplicate-name state as the user types a new tag name.
    /// </summary>
    private void OnNewTagNameChanged(string value)
    {
        // Both the duplicate check and the add path compare trimmed names with ordinal
        // case-insensitive matching, so "Cat " and "cat" count as the same name.
        string trimmed = value.Trim();
        IsDuplicateName = !string.IsNullOrWhiteSpace(trimmed) &&
                          _allTags.Any(tag =>
                              string.Equals(tag.Name, trimmed, StringComparison.OrdinalIgnoreCase));

        ((AsyncRelayCommand)AddTagCommand).NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Notifies the view that empty-state visibility should be recalculated
    /// whenever the loading state changes.
    /// </summary>
    /// <param name="value">The new value of the <see cref="IsLoading"/> property.</param>
    private void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(ShowEmptyState));

    /// <summary>
    /// Applies the current filter text and sort options to the tag list, then repopulates
    /// the observable collection with the filtered and sorted results.
    /// </summary>
    private void ApplyFiltersAndSorting()
    {
        // A filter that is blank after trimming shows every tag; any other text matches a part of
        // the name, ignoring case.
        string query = FilterText?.Trim() ?? string.Empty;

        IEnumerable<TagListItemModel> filteredTags = _allTags;

        if (!string.IsNullOrWhiteSpace(query))
        {
            filteredTags = filteredTags.Where(tag =>
                tag.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        if (SortByPhotoCountDescending)
        {
            filteredTags = filteredTags
                .OrderByDescending(tag => tag.PhotoCount)
                .ThenBy(tag => tag.Name, StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            // When sorting by name, tags whose names differ only in case are ordered by higher
            // photo count first.
            filteredTags = filteredTags
                .OrderBy(tag => tag.Name, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(tag => tag.PhotoCount);
        }

        // Designation decides the section: UserCreated goes to Tags, SystemPublic to SystemPublicTags. A tag
        // with any other designation matches neither filter and appears in no list, though it
        // still counts for duplicate checks and merge selection.
        List<TagListItemModel> userTags = filteredTags
            .Where(tag => tag.Designation == TagDesignation.UserCreated)
            .ToList();

        // filteredTags is a deferred query, so the filter and sort run again for this second
        // ToList; both lists keep the same ordering because they come from the same query.
        List<TagListItemModel> systemTags = filteredTags
            .Where(tag => tag.Designation == TagDesignation.SystemPublic)
            .ToList();

        Tags.Clear();
        foreach (TagListItemModel tag in userTags)
        {
            Tags.Add(tag);
        }

        SystemPublicTags.Clear();
        foreach (TagListItemModel tag in systemTags)
        {
            SystemPublicTags.Add(tag);
        }

        // Tags and SystemPublicTags are rebuilt in place rather than replaced, so the header and
        // visibility properties that read their counts must be raised here by hand.
        OnPropertyChanged(nameof(TagsHeaderText));
        OnPropertyChanged(nameof(UserTagsHeaderText));
        OnPropertyChanged(nameof(SystemPublicTagsHeaderText));
        OnPropertyChanged(nameof(HasSystemPublicTags));
        OnPropertyChanged(nameof(HasNoTags));
        OnPropertyChanged(nameof(ShowEmptyState));
    }
}

/// <summary>
/// Request payload used when renaming a tag.
/// </summary>
public sealed class RenameTagRequest
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RenameTagRequest"/> class.
    /// </summary>
    /// <param name="tag">Tag being renamed.</param>
    /// <param name="newName">Requested new tag name.</param>
    public RenameTagRequest(TagListItemModel tag, string newName)
    {
        Tag = tag;
        NewName = newName;
    }

    /// <summary>
    /// Gets the tag targeted by the rename operation.
    /// </summary>
    public TagListItemModel Tag { get; }

    /// <summary>
    /// Gets the requested replacement tag name.
    /// </summary>
    public string NewName { get; }
}

/// <summary>
/// Request payload used when merging two tags.
/// </summary>
public sealed class MergeTagsRequest
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MergeTagsRequest"/> class.
    /// </summary>
    /// <param name="sourceTag">Tag whose assignments are merged into target.</param>
    /// <param name="targetTag">Destination tag that remains after merge.</param>
    /// <param name="nameToKeep">Name to keep on target after merge.</param>
    public MergeTagsRequest(TagListItemModel sourceTag, TagListItemModel targetTag, string nameToKeep)
    {
        SourceTag = sourceTag;
        TargetTag = targetTag;
        NameToKeep = nameToKeep;
    }

    /// <summary>
    /// Gets the source tag to merge from.
    /// </summary>
    public TagListItemModel SourceTag { get; }

    /// <summary>
    /// Gets the target tag to merge into.
    /// </summary>
    public TagListItemModel TargetTag { get; }

    /// <summary>
    /// Gets the final name to keep after merge.
    /// </summary>
    public string NameToKeep { get; }
}
