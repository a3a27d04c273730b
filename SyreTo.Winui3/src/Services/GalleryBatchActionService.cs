/*
 * Carries out an action chosen for the gallery's current selection, driven by the request's
 * command kind, selected items, XamlRoot and navigation frame. ExecuteAsync dispatches to one
 * handler per command, and each handler reports back through ContentDialogs hosted on the
 * request's XamlRoot. Tagging loads the tag list from the database service, asks the user for a
 * tag, resolves or creates it, and then bulk-tags the selected image ids. Copying and print
 * preparation both copy source files through GetUniqueDestinationPath, skipping missing ones.
 * Print preparation copies into a new timestamped temp folder and opens that folder in File
 * Explorer. The only shared state is the injected database service, which only the tagging path
 * uses.
 */
using System.ComponentModel;
using System.Diagnostics;
using SyreTo.Core.DataBase;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Winui3.ViewModels;
using SyreTo.Winui3.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using Windows.Storage.Pickers;
using Windows.Storage;

namespace SyreTo.Winui3.Services;

public sealed class GalleryBatchActionService : IGalleryBatchActionService
{
    /// <summary>
    /// Used only by the tagging path, for tag lookup, tag creation and bulk association.
    /// </summary>
    private readonly DatabaseService databaseService;

    public GalleryBatchActionService(DatabaseService databaseService)
    {
        // Fails at construction rather than on the first tag action.
        ArgumentNullException.ThrowIfNull(databaseService);
        this.databaseService = databaseService;
    }

    /// <summary>
    /// Handles one command per call and completes when the chosen handler's dialogs and file work
    /// are done. A null request throws before anything is shown.
    /// </summary>
    public async Task ExecuteAsync(GalleryBatchActionRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));

        switch (request.CommandKind)
        {
            case GallerySelectionCommandKind.Open:
                ExecuteOpen(request);
                break;
            case GallerySelectionCommandKind.Tag:
                await ExecuteTagAsync(request);
                break;
            case GallerySelectionCommandKind.Print:
                await ExecutePrintAsync(request);
                break;
            case GallerySelectionCommandKind.RotateLeft:
                await ExecuteRotatePlaceholderAsync(request, "Rotate left is planned and not yet wired in this build.");
                break;
            case GallerySelectionCommandKind.RotateRight:
                await ExecuteRotatePlaceholderAsync(request, "Rotate right is planned and not yet wired in this build.");
                break;
            case GallerySelectionCommandKind.CopyToFolder:
                await ExecuteCopyToFolderAsync(request);
                break;
            // Clearing is a no-op here, with no dialog and no log entry.
            case GallerySelectionCommandKind.ClearSelection:
                break;
            // Command kinds without a case here fall through to a generic OK dialog.
            default:
                await ShowDialogAsync(request.XamlRoot, "Selection Action", "Command is not yet wired in this build.");
                break;
        }
    }

    /// <summary>
    /// Opens only the effective primary item, not the whole selection. With no primary id it
    /// returns silently, with no dialog and no log.
    /// </summary>
    private void ExecuteOpen(GalleryBatchActionRequest request)
    {
        if (!request.EffectivePrimaryItemId.HasValue)
        {
            return;
        }

        var imageId = request.EffectivePrimaryItemId.Value;
        // The image id is passed as the navigation parameter for the details page.
        request.Frame.Navigate(typeof(PhotoDetailsPage), imageId);
        LiveGalleryLogger.Instance?.LogInformation($"[GalleryBatchAction] Open imageId={imageId}");
    }

    /// <summary>
    /// Runs fetch tags, then dialog, then resolve or create, then bulk tag. Each early exit either
    /// shows a dialog or logs, and nothing is written to the database until a tag is resolved.
    /// </summary>
    private async Task ExecuteTagAsync(GalleryBatchActionRequest request)
    {
        var selectedItems = request.SelectedItems;
        if (selectedItems.Count == 0)
        {
            await ShowDialogAsync(request.XamlRoot, "Tag Selection", "No items selected.");
            return;
        }

        var allTags = await databaseService.GetAllTagsAsync();
        // The dialog returns null both for Cancel and for Apply with nothing chosen, so both are
        // logged as a cancellation.
        var selectionResult = await ShowTagSelectionDialogAsync(request.XamlRoot, allTags, selectedItems.Count);
        if (selectionResult == null)
        {
            LiveGalleryLogger.Instance?.LogInformation("[GalleryBatchAction] Tag canceled by user.");
            return;
        }

        var resolvedTag = await ResolveOrCreateTagAsync(selectionResult);
        if (resolvedTag == null)
        {
            await ShowDialogAsync(request.XamlRoot, "Tag Selection", "Could not resolve or create the selected tag.");
            return;
        }

        // Ids of zero or below are dropped and duplicates collapsed, so the count may be lower
        // than the selection. For example, a selection with ids 5, 5 and 0 yields [5], and the
        // message reads "1 item tagged", while the dialog title said "Tag 3 items".
        var imageIds = selectedItems
            .Select(image => image.Id)
            .Where(id => id > 0)
            .Distinct()
            .ToList();

        // The returned association count is only logged. The user message counts the distinct ids
        // sent, whether or not their associations were newly created.
        var associationsCreated = await databaseService.BulkTagImagesAsync(resolvedTag.Id, imageIds);
        var taggedCount = imageIds.Count;
        var itemLabel = taggedCount == 1 ? "item" : "items";
        var transientMessage = $"{taggedCount:N0} {itemLabel} tagged as '{resolvedTag.Name}'";
        request.ShowTransientMessage?.Invoke(transientMessage);
        LiveGalleryLogger.Instance?.LogInformation($"[GalleryBatchAction] Tag completed tagId={resolvedTag.Id} tagName={resolvedTag.Name} selectedCount={taggedCount} createdAssociations={associationsCreated}");
    }

    /// <summary>
    /// An id picked from the list wins over any typed name, even when both are present. A name is
    /// trimmed and matched case-insensitively first, so " beach " reuses an existing "Beach" rather
    /// than creating a duplicate.
    /// </summary>
    private async Task<TagEntity?> ResolveOrCreateTagAsync(TagSelectionDialogResult selectionResult)
    {
        if (selectionResult.SelectedTagId.HasValue)
        {
            return await databaseService.GetTagByIdAsync(selectionResult.SelectedTagId.Value);
        }

        // Returns null when neither an id nor a usable name is present, and the caller reports it
        // as unresolvable.
        if (string.IsNullOrWhiteSpace(selectionResult.NewTagName))
        {
            return null;
        }

        var trimmedName = selectionResult.NewTagName.Trim();
        var existingByName = (await databaseService.GetAllTagsAsync())
            .FirstOrDefault(tag => string.Equals(tag.Name, trimmedName, StringComparison.OrdinalIgnoreCase));

        if (existingByName != null)
        {
            return existingByName;
        }

        var created = await databaseService.TryCreateTagAsync(
            name: trimmedName,
            type: TagType.Default,
            designation: TagDesignation.None);

        // If creation returns null, the name is looked up once more below, so a tag with that name
        // that now exists is still returned. Otherwise the result is null.
        if (created != null)
        {
            return created;
        }

        return (await databaseService.GetAllTagsAsync())
            .FirstOrDefault(tag => string.Equals(tag.Name, trimmedName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the dialog in code from a search box, a single-selection list, a new-name box and a
    /// hint. It returns the picked id and the raw typed name, which stays untrimmed until
    /// ResolveOrCreateTagAsync.
    /// </summary>
    private async Task<TagSelectionDialogResult?> ShowTagSelectionDialogAsync(
        XamlRoot xamlRoot,
        IReadOnlyList<TagEntity> allTags,
        int selectedCount)
    {
        var searchBox = new TextBox
        {
            PlaceholderText = "Search tags",
            Margin = new Thickness(0, 0, 0, 8)
        };

        var tagsListView = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            IsItemClickEnabled = false,
            Height = 260,
            Margin = new Thickness(0, 0, 0, 8),
            DisplayMemberPath = nameof(TagEntity.Name)
        };

        var newTagBox = new TextBox
        {
            PlaceholderText = "Add new tag",
            Margin = new Thickness(0, 0, 0, 4)
        };

        var helpText = new TextBlock
        {
            Text = "Pick an existing tag or enter a new one.",
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap
        };

        // Sorts by the default string comparer on Name, which is the same order RefreshFilter
        // uses.
        var filteredTags = allTags
            .OrderBy(tag => tag.Name)
            .ToList();

        tagsListView.ItemsSource = filteredTags;

        // Rebuilds the list from the full tag set on every keystroke. Blank or whitespace search
        // text restores all tags, and any other text keeps tags whose name contains it
        // case-insensitively. For example, "sun" keeps "Sunset" and "Midsummer Sun".
        void RefreshFilter()
        {
            var text = searchBox.Text ?? string.Empty;
            var trimmed = text.Trim();
            List<TagEntity> updated;
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                updated = allTags
                    .OrderBy(tag => tag.Name)
                    .ToList();
            }
            else
            {
                updated = allTags
                    .Where(tag => tag.Name.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(tag => tag.Name)
                    .ToList();
            }

            filteredTags = updated;
            // Replacing ItemsSource means the selection read after the dialog closes comes from
            // whichever filtered list is showing at that moment.
            tagsListView.ItemsSource = filteredTags;
        }

        searchBox.TextChanged += (_, _) => RefreshFilter();

        var panel = new StackPanel();
        panel.Children.Add(searchBox);
        panel.Children.Add(tagsListView);
        panel.Children.Add(newTagBox);
        panel.Children.Add(helpText);

        var dialog = new ContentDialog
        {
            Title = $"Tag {selectedCount:N0} {(selectedCount == 1 ? "item" : "items")}",
            Content = panel,
            PrimaryButtonText = "Apply Tag",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return null;
        }

        int? selectedTagId = null;
        // Only an item still selected in the list counts. Otherwise selectedTagId stays null and
        // the typed name decides.
        if (tagsListView.SelectedItem is TagEntity selectedTag)
        {
            selectedTagId = selectedTag.Id;
        }

        var newTagName = newTagBox.Text ?? string.Empty;
        // Applying with no list pick and a blank name is treated the same as Cancel.
        if (selectedTagId == null && string.IsNullOrWhiteSpace(newTagName))
        {
            return null;
        }

        return new TagSelectionDialogResult(selectedTagId, newTagName);
    }

    /// <summary>
    /// Needs the user's confirmation before any file is copied. Declining only logs, while a failed
    /// preparation shows an error dialog and logs.
    /// </summary>
    private async Task ExecutePrintAsync(GalleryBatchActionRequest request)
    {
        var shouldPrepareForExplorer = await ShowPrintPreparationDialogAsync(request.XamlRoot, request.SelectedItems.Count);
        if (!shouldPrepareForExplorer)
        {
            LiveGalleryLogger.Instance?.LogInformation($"[GalleryBatchAction] Print canceled by user selectedCount={request.SelectedItems.Count}");
            return;
        }

        var prepared = await TryStartWindowsPhotoPrintFlowAsync(request.SelectedItems);
        if (prepared)
        {
            LiveGalleryLogger.Instance?.LogInformation($"[GalleryBatchAction] Print flow started selectedCount={request.SelectedItems.Count}");
            return;
        }

        await ShowDialogAsync(request.XamlRoot, "Print Selection", "Could not prepare selected photos for printing.");
        LiveGalleryLogger.Instance?.LogInformation($"[GalleryBatchAction] Print preparation failed selectedCount={request.SelectedItems.Count}");
    }

    /// <summary>
    /// Shows the given text in an OK dialog and logs the command and selection size; no files or
    /// database rows are touched.
    /// </summary>
    private async Task ExecuteRotatePlaceholderAsync(GalleryBatchActionRequest request, string content)
    {
        await ShowDialogAsync(request.XamlRoot, "Selection Action", content);
        LiveGalleryLogger.Instance?.LogInformation($"[GalleryBatchAction] Rotate placeholder command={request.CommandKind} selectedCount={request.SelectedItems.Count}");
    }

    /// <summary>
    /// Copies each selected original into a folder the user picks, never overwriting; name clashes
    /// get numbered copies. Items with no path, a missing file or any exception during copy are
    /// counted as skipped, and the totals are shown at the end.
    /// </summary>
    private async Task ExecuteCopyToFolderAsync(GalleryBatchActionRequest request)
    {
        var destinationFolder = await PickDestinationFolderAsync();
        if (destinationFolder == null)
        {
            LiveGalleryLogger.Instance?.LogInformation("[GalleryBatchAction] Copy to folder canceled by user");
            return;
        }

        var copied = 0;
        var skipped = 0;
        foreach (var image in request.SelectedItems)
        {
            var source = image.OriginalFileNameAndPath ?? string.Empty;
            // A blank or missing source is skipped without a log entry; only copy exceptions are
            // logged.
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            {
                skipped++;
                continue;
            }

            try
            {
                // Only the file name is kept, so two sources with the same name from different
                // folders land as "a.jpg" and "a (1).jpg".
                var destinationPath = GetUniqueDestinationPath(destinationFolder.Path, Path.GetFileName(source));
                // If a file appears at the chosen path after the existence check, the copy throws
                // instead of overwriting, and the catch below counts it as skipped.
                File.Copy(source, destinationPath, overwrite: false);
                copied++;
            }
            catch (Exception ex)
            {
                skipped++;
                LiveGalleryLogger.Instance?.LogError(ex, $"[GalleryBatchAction] Failed copy source={source}");
            }
        }

        var message = $"Copied {copied} items to folder. Skipped {skipped}.";
        await ShowDialogAsync(request.XamlRoot, "Copy to Folder", message);
        LiveGalleryLogger.Instance?.LogInformation($"[GalleryBatchAction] Copy completed copied={copied} skipped={skipped} destination={destinationFolder.Path}");
    }

    /// <summary>
    /// Returns null when the user cancels the picker.
    /// </summary>
    private async Task<StorageFolder?> PickDestinationFolderAsync()
    {
        var picker = new FolderPicker
        {
            SuggestedStartLocation = PickerLocationId.PicturesLibrary
        };
        // Adds a wildcard filter so the picker has a file type filter set before it is shown.
        picker.FileTypeFilter.Add("*");
        var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
        // In a desktop WinUI app the picker has to be tied to the main window's handle before it
        // can be shown.
        InitializeWithWindow.Initialize(picker, hwnd);
        return await picker.PickSingleFolderAsync();
    }

    /// <summary>
    /// Returns the plain name if it is free, else probes "name (1).ext", "name (2).ext" and so on
    /// until a name is free. For example, with photo.jpg and photo (1).jpg present it returns photo
    /// (2).jpg. The loop has no upper bound and ends at the first free name.
    /// </summary>
    private string GetUniqueDestinationPath(string destinationFolderPath, string sourceFileName)
    {
        var baseName = Path.GetFileNameWithoutExtension(sourceFileName);
        var extension = Path.GetExtension(sourceFileName);
        var candidate = Path.Combine(destinationFolderPath, sourceFileName);
        if (!File.Exists(candidate))
        {
            return candidate;
        }

        var suffix = 1;
        while (true)
        {
            var names = $"{baseName} ({suffix}){extension}";
            var candidatePath = Path.Combine(destinationFolderPath, names);
            if (!File.Exists(candidatePath))
            {
                return candidatePath;
            }

            suffix++;
        }
    }

    private async Task<bool> TryStartWindowsPhotoPrintFlowAsync(IReadOnlyList<GalleryImageDisplayModel> selectedItems)
    {
        // An empty selection returns false before the staging folder is created.
        if (selectedItems.Count == 0) return false;

        // Stage selected files and open Windows built-in photo printing.
        var stagingDirectoryPath = CreatePrintStagingDirectoryPath();
        var copied = 0;
        var skipped = 0;
        foreach (var image in selectedItems)
        {
            var source = image.OriginalFileNameAndPath ?? string.Empty;
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            {
                skipped++;
                continue;
            }

            try
            {
                var destination = GetUniqueDestinationPath(stagingDirectoryPath, Path.GetFileName(source));
                File.Copy(source, destination, overwrite: false);
                copied++;
            }
            catch (IOException ioEx)
            {
                skipped++;
                LiveGalleryLogger.Instance?.LogError(ioEx, $"[GalleryBatchAction] Print staging copy failed source={source}");
            }
            catch (UnauthorizedAccessException accessEx)
            {
                skipped++;
                LiveGalleryLogger.Instance?.LogError(accessEx, $"[GalleryBatchAction] Print staging permission denied source={source}");
            }
        }

        // Explorer is opened only when at least one file was staged.
        if (copied == 0)
        {
            LiveGalleryLogger.Instance?.LogInformation($"[GalleryBatchAction] Print staging produced no files skipped={skipped}");
            await Task.CompletedTask;
            return false;
        }

        try
        {
            // Explorer is launched through the shell with the quoted folder path, so paths
            // containing spaces stay one argument.
            var processStartInfo = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{stagingDirectoryPath}\"",
                UseShellExecute = true
            };
            var process = Process.Start(processStartInfo);
            // Process.Start can return null with shell execution, and that is treated as a failed
            // preparation.
            if (process == null)
            {
                LiveGalleryLogger.Instance?.LogInformation($"[GalleryBatchAction] Print Explorer launch returned null path={stagingDirectoryPath}");
                await Task.CompletedTask;
                return false;
            }

            LiveGalleryLogger.Instance?.LogInformation($"[GalleryBatchAction] Print staging ready copied={copied} skipped={skipped} path={stagingDirectoryPath}");
            await Task.CompletedTask;
            return true;
        }
        catch (InvalidOperationException ex)
        {
            LiveGalleryLogger.Instance?.LogError(ex, $"[GalleryBatchAction] Print Explorer launch failed path={stagingDirectoryPath}");
            await Task.CompletedTask;
            return false;
        }
        catch (Win32Exception ex)
        {
            LiveGalleryLogger.Instance?.LogError(ex, $"[GalleryBatchAction] Print Explorer launch Win32 failure path={stagingDirectoryPath}");
            await Task.CompletedTask;
            return false;
        }
    }

    /// <summary>
    /// Builds a folder under the user temp path in SyreTo\PrintStaging named "Print_" plus the
    /// local time to the millisecond. Calls within the same millisecond share a folder, and
    /// GetUniqueDestinationPath then numbers any clashing file names.
    /// </summary>
    private string CreatePrintStagingDirectoryPath()
    {
        var root = Path.Combine(Path.GetTempPath(), "SyreTo", "PrintStaging");
        Directory.CreateDirectory(root);
        var folderName = $"Print_{DateTime.Now:yyyyMMdd_HHmmss_fff}";
        var path = Path.Combine(root, folderName);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Shows a single OK dialog and completes when it closes. The XamlRoot must belong to the
    /// window the dialog should appear in.
    /// </summary>
    private async Task ShowDialogAsync(XamlRoot xamlRoot, string title, string content)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            CloseButtonText = "OK",
            XamlRoot = xamlRoot
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Explains the staging and Explorer steps, with an example screenshot from the app package. It
    /// returns true only for Continue, so Cancel or any other close counts as declining.
    /// </summary>
    private async Task<bool> ShowPrintPreparationDialogAsync(XamlRoot xamlRoot, int selectedCount)
    {
        var itemLabel = selectedCount == 1 ? "photo" : "photos";
        var headline = $"You're about to prepare {selectedCount:N0} {itemLabel} for printing.";
        var detail = "The app will copy the selected files to a temporary print folder and then open that folder in File Explorer so you can use Windows built-in photo printing tools.";
        var instructions = "In that folder: press Ctrl+A to select all photos, then right-click and choose Print.";

        var panel = new StackPanel { Spacing = 10 };
        var headlineLabel = new TextBlock { Text = headline, TextWrapping = TextWrapping.Wrap };
        var detailLabel = new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap };
        var instructionLabel = new TextBlock
        {
            Text = instructions,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        };
        var imageExample = new Image
        {
            Stretch = Stretch.Uniform,
            MaxWidth = 560,
            MaxHeight = 320,
            Source = new BitmapImage(new Uri("ms-appx:///Assets/win-explorer-multi-photo-print-dialog.png"))
        };
        var imageLabel = new TextBlock
        {
            Text = "Explorer printing UI example",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75
        };

        panel.Children.Add(headlineLabel);
        panel.Children.Add(detailLabel);
        panel.Children.Add(instructionLabel);
        panel.Children.Add(imageExample);
        panel.Children.Add(imageLabel);

        var dialog = new ContentDialog
        {
            Title = "Prepare Photos for Printing",
            Content = panel,
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot
        };

        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary;
    }
}
