/*
 * Page for viewing and managing tags. It loads tags through TagsViewModel when navigated to, and
 * tracks one selected tag chosen from either of two list views. Add, rename, delete and merge
 * actions are driven through ContentDialogs, and the selected tag can be opened in GalleryV2Page.
 * The selectedTag field is the shared state: every handler that changes it then calls
 * UpdateSelectedTagToolbar, so the toolbar label and buttons match it. Rename conflicts and
 * explicit merges both go through BuildLeastWorkMergeRequest, which picks the merge direction from
 * photo counts.
 */
using SyreTo.Winui3.Models;
using SyreTo.Winui3.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;

namespace SyreTo.Winui3.Views;

public sealed partial class TagsPage : Page
{
    /// <summary>
    /// The tag the toolbar acts on, taken from either list. Null means nothing is selected, and the
    /// toolbar then disables every action.
    /// </summary>
    private TagListItemModel? selectedTag;

    public TagsViewModel ViewModel { get; }

    public TagsPage()
    {
        // The view model comes from the app's service container. The null check stops the page
        // from being built with a missing ViewModel.
        var resolvedViewModel = App.GetService<TagsViewModel>();
        ArgumentNullException.ThrowIfNull(resolvedViewModel);
        ViewModel = resolvedViewModel;
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Selection is cleared only after the load completes, so a tag picked on an earlier visit
        // does not stay in the toolbar.
        await ViewModel.LoadAsync();
        selectedTag = null;
        UpdateSelectedTagToolbar();
    }

    private async void NewTagTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter adds the tag only when the command allows it. Handled is set only in that case, so
        // every other key, and an Enter the command refuses, passes through unhandled.
        if (e.Key == VirtualKey.Enter && ViewModel.AddTagCommand.CanExecute(null))
        {
            await ViewModel.AddTagCommand.ExecuteAsync(null);
            e.Handled = true;
        }
    }

    private void TagListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the other list from SystemTagListView_SelectionChanged raises this event with
        // no item. The check on the other list keeps that from wiping the tag just picked there.
        if (TagListView.SelectedItem is not TagListItemModel tag)
        {
            if (SystemTagListView.SelectedItem == null)
            {
                selectedTag = null;
                UpdateSelectedTagToolbar();
            }
            return;
        }

        selectedTag = tag;
        // Only one list keeps a selection at a time. Clearing the system list raises its handler,
        // which returns early because this list still holds an item.
        SystemTagListView.SelectedItem = null;
        UpdateSelectedTagToolbar();
    }

    /// <summary>
    /// Sets the same state as selection does, for clicks that leave the selection unchanged, such
    /// as clicking the item that is already selected.
    /// </summary>
    private void TagListView_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not TagListItemModel tag)
        {
            return;
        }

        selectedTag = tag;
        SystemTagListView.SelectedItem = null;
        UpdateSelectedTagToolbar();
    }

    private void SystemTagListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SystemTagListView.SelectedItem is not TagListItemModel tag)
        {
            // Mirrors the user-list handler: selectedTag is cleared only when neither list holds
            // an item.
            if (TagListView.SelectedItem == null)
            {
                selectedTag = null;
                UpdateSelectedTagToolbar();
            }
            return;
        }

        selectedTag = tag;
        TagListView.SelectedItem = null;
        UpdateSelectedTagToolbar();
    }

    private void SystemTagListView_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not TagListItemModel tag)
        {
            return;
        }

        selectedTag = tag;
        TagListView.SelectedItem = null;
        UpdateSelectedTagToolbar();
    }

    private void SortByComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox)
        {
            return;
        }

        if (comboBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        // Only an item whose Tag is exactly "Total" (ordinal, so case-sensitive) sorts by photo
        // count descending. A missing or non-string Tag becomes empty and gives false, as does
        // "total".
        var sortByTotal = string.Equals(item.Tag as string ?? string.Empty, "Total", StringComparison.Ordinal);
        ViewModel.SortByPhotoCountDescending = sortByTotal;
    }

    private async void AddTagButton_Click(object sender, RoutedEventArgs e)
    {
        var nameTextBox = new TextBox
        {
            PlaceholderText = "Tag name (e.g. Family Holiday 2026)"
        };

        var hintTextBlock = new TextBlock
        {
            Text = "Use clear names that are easy to filter later. Prefer specific labels like Event + Place + Year. Avoid duplicates and very short names.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8,
            Margin = new Thickness(0, 0, 0, 8)
        };

        var panel = new StackPanel();
        panel.Children.Add(hintTextBlock);
        panel.Children.Add(nameTextBox);

        var dialog = new ContentDialog
        {
            Title = "Add Tag",
            Content = panel,
            PrimaryButtonText = "Add",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // A null Text becomes empty. Input that is empty or only whitespace closes the flow
        // without touching the view model.
        var tagName = nameTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(tagName))
        {
            return;
        }

        // The name goes through NewTagName, the same path the Enter key uses. CanExecute may still
        // refuse it, and then nothing is added.
        ViewModel.NewTagName = tagName;
        if (ViewModel.AddTagCommand.CanExecute(null))
        {
            await ViewModel.AddTagCommand.ExecuteAsync(null);
        }
    }

    private void OpenSelectedTagButton_Click(object sender, RoutedEventArgs e)
    {
        if (selectedTag == null)
        {
            return;
        }

        var request = new TagGalleryNavigationRequest
        {
            TagId = selectedTag.TagId,
            TagName = selectedTag.Name
        };
        Frame.Navigate(typeof(GalleryV2Page), request);
    }

    private async void RenameSelectedTagButton_Click(object sender, RoutedEventArgs e)
    {
        if (selectedTag == null)
        {
            return;
        }

        // The tag is captured before the dialog is awaited, so a selection change while the dialog
        // is open does not change which tag is renamed.
        var tagToRename = selectedTag;
        var nameTextBox = new TextBox
        {
            Text = tagToRename.Name,
            PlaceholderText = "Enter new tag name"
        };

        var dialog = new ContentDialog
        {
            Title = "Rename Tag",
            Content = nameTextBox,
            PrimaryButtonText = "Rename",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        var newName = nameTextBox.Text?.Trim() ?? string.Empty;
        // A name equal to the current one ignoring case is dropped. For example, renaming "Family"
        // to "family" does nothing.
        if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName, tagToRename.Name, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var existingTag = ViewModel.FindTagByNameIgnoreCase(newName);
        // The TagId check stops the tag from conflicting with itself. Only a different tag with
        // the same name, ignoring case, turns the rename into an offered merge.
        if (existingTag != null && existingTag.TagId != tagToRename.TagId)
        {
            if (!await ShowRenameConflictMergeDialogAsync(tagToRename.Name, existingTag.Name))
            {
                return;
            }

            // The merge keeps the name the user typed, whichever tag ends up as the target.
            var mergeRequest = BuildLeastWorkMergeRequest(tagToRename, existingTag, newName);
            await ViewModel.MergeTagsCommand.ExecuteAsync(mergeRequest);
            return;
        }

        var renameRequest = new RenameTagRequest(tagToRename, newName);
        await ViewModel.RenameTagCommand.ExecuteAsync(renameRequest);
    }

    private async void DeleteSelectedTagButton_Click(object sender, RoutedEventArgs e)
    {
        if (selectedTag == null)
        {
            return;
        }

        var tagToDelete = selectedTag;
        var dialog = new ContentDialog
        {
            Title = "Delete Tag",
            Content = "Delete tag '" + tagToDelete.Name + "'? This removes the tag and all its associations.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // The deleted tag is cleared from the toolbar only after the command has been awaited.
        await ViewModel.DeleteTagCommand.ExecuteAsync(tagToDelete);
        selectedTag = null;
        UpdateSelectedTagToolbar();
    }

    private async void MergeSelectedTagButton_Click(object sender, RoutedEventArgs e)
    {
        if (selectedTag == null)
        {
            return;
        }

        var sourceTag = selectedTag;
        // Merge targets are the manageable tags other than the source. If there are none, the
        // button does nothing and shows no dialog.
        var candidates = ViewModel.GetManageableTags()
            .Where(tag => tag.TagId != sourceTag.TagId)
            .ToList();
        if (candidates.Count == 0)
        {
            return;
        }

        var targetComboBox = new ComboBox
        {
            ItemsSource = candidates,
            DisplayMemberPath = "Name",
            SelectedIndex = 0,
            Margin = new Thickness(0, 0, 0, 8)
        };

        var nameTextBox = new TextBox
        {
            Text = sourceTag.Name,
            PlaceholderText = "Name to keep after merge"
        };

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Merge '" + sourceTag.Name + "' into:" });
        panel.Children.Add(targetComboBox);
        panel.Children.Add(new TextBlock { Text = "Final tag name:" });
        panel.Children.Add(nameTextBox);

        var dialog = new ContentDialog
        {
            Title = "Merge Tags",
            Content = panel,
            PrimaryButtonText = "Merge",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        if (targetComboBox.SelectedItem is not TagListItemModel targetTag)
        {
            return;
        }

        // A null Text falls back to the target's name. Otherwise the trimmed text is used as
        // typed.
        var nameToKeep = nameTextBox.Text?.Trim() ?? targetTag.Name;
        var request = BuildLeastWorkMergeRequest(sourceTag, targetTag, nameToKeep);
        await ViewModel.MergeTagsCommand.ExecuteAsync(request);
        // The selection is found again by name after the merge. If no tag matches, the result is
        // null and the toolbar disables its actions.
        selectedTag = ViewModel.FindTagByNameIgnoreCase(nameToKeep);
        UpdateSelectedTagToolbar();
    }

    private async Task<bool> ShowRenameConflictMergeDialogAsync(string originalName, string duplicateName)
    {
        var dialog = new ContentDialog
        {
            Title = "Tag name already exists",
            Content = $"A tag named '{duplicateName}' already exists. Do you want to merge '{originalName}' into it?",
            PrimaryButtonText = "Merge",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// The tag with more photos becomes the target, so fewer photos are moved. For example, first=3
    /// photos and second=10 keeps first as the source. With first=10 and second=3 they swap. On a
    /// tie, the first tag stays the source. nameToKeep is passed through unchanged either way.
    /// </summary>
    private MergeTagsRequest BuildLeastWorkMergeRequest(TagListItemModel firstTag, TagListItemModel secondTag, string nameToKeep)
    {
        var source = firstTag;
        var target = secondTag;
        if (firstTag.PhotoCount > secondTag.PhotoCount)
        {
            source = secondTag;
            target = firstTag;
        }

        return new MergeTagsRequest(source, target, nameToKeep);
    }

    /// <summary>
    /// Open is enabled for any selected tag. Rename, merge and delete are enabled only when the
    /// tag's CanManage is true.
    /// </summary>
    private void UpdateSelectedTagToolbar()
    {
        if (selectedTag == null)
        {
            SelectedTagTextBlock.Text = "No tag selected";
            OpenSelectedTagButton.IsEnabled = false;
            RenameSelectedTagButton.IsEnabled = false;
            MergeSelectedTagButton.IsEnabled = false;
            DeleteSelectedTagButton.IsEnabled = false;
            return;
        }

        SelectedTagTextBlock.Text = selectedTag.Name;
        var canManage = selectedTag.CanManage;
        OpenSelectedTagButton.IsEnabled = true;
        RenameSelectedTagButton.IsEnabled = canManage;
        MergeSelectedTagButton.IsEnabled = canManage;
        DeleteSelectedTagButton.IsEnabled = canManage;
    }
}
