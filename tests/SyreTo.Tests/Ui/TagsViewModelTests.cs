/*
 * Tests drive TagsViewModel against a TestLibrary seeded with three photos, setting up tags and
 * taggings directly through the database and then checking both the view model's Tags list and the
 * stored tags after each command. InitializeAsync builds a fresh library and view model for every
 * test, and DisposeAsync releases the library. LoadAsync has to run before Tags reflects anything
 * created straight in the database.
 */
using CommunityToolkit.Mvvm.Input;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Tests.Search;
using SyreTo.Winui3.ViewModels;
using Xunit;

namespace SyreTo.Tests.Ui;

/// <summary>The Tags page's jobs through TagsViewModel on a filled library.</summary>
[Collection("LiveGalleryLogger")]
public sealed class TagsViewModelTests : IAsyncLifetime
{
    private TestLibrary library = null!;
    private TagsViewModel viewModel = null!;

    public async Task InitializeAsync()
    {
        // Only a.jpg gets a date; the file names become the keys of library.Ids that the tests use
        // to tag photos.
        library = await TestLibrary.CreateAsync(new Photo("a.jpg", "2024:03:05 10:00:00"), new Photo("b.jpg", null), new Photo("c.jpg", null));
        viewModel = new TagsViewModel(library.Db, LiveGalleryLogger.Instance!);
    }

    public async Task DisposeAsync() => await library.DisposeAsync();

    /// <summary>
    /// Maps each tag name to its PhotoCount for whole-list comparisons; ToDictionary throws if two
    /// tags share a name, which would fail the test.
    /// </summary>
    private Dictionary<string, int> Counts() => viewModel.Tags.ToDictionary(t => t.Name, t => t.PhotoCount);

    [Fact]
    public async Task Tags_ListWithCounts_Add_Rename_Merge_Delete()
    {
        var beach = await library.Db.TryCreateTagAsync("Beach");
        await library.Db.BulkTagImagesAsync(beach!.Id, [library.Ids["a.jpg"], library.Ids["b.jpg"]]);
        // Beach was tagged through the database, so the view model only shows Beach = 2 after this
        // reload.
        await viewModel.LoadAsync();
        Assert.Equal(new Dictionary<string, int> { ["Beach"] = 2 }, Counts());

        viewModel.NewTagName = "Sea";
        await viewModel.AddTagCommand.ExecuteAsync(null);
        Assert.Equal(new Dictionary<string, int> { ["Beach"] = 2, ["Sea"] = 0 }, Counts());
        var sea = viewModel.Tags.Single(t => t.Name == "Sea");
        // Tagging c.jpg here means that merging Ocean (c) into Beach (a, b) gives Coast three
        // photos.
        await library.Db.TagImageAsync(sea.TagId, library.Ids["c.jpg"]);

        await viewModel.RenameTagCommand.ExecuteAsync(new RenameTagRequest(sea, "Ocean"));
        Assert.Equal("Ocean", (await library.Db.GetTagByIdAsync(sea.TagId))!.Name);

        var source = viewModel.Tags.Single(t => t.Name == "Ocean");
        var target = viewModel.Tags.Single(t => t.Name == "Beach");
        await viewModel.MergeTagsCommand.ExecuteAsync(new MergeTagsRequest(source, target, "Coast"));
        // Only Coast is left, so the merge removed both source and target names and counts every
        // photo once.
        Assert.Equal(new Dictionary<string, int> { ["Coast"] = 3 }, Counts());

        // Single() relies on Coast being the only tag after the merge.
        await viewModel.DeleteTagCommand.ExecuteAsync(viewModel.Tags.Single());
        Assert.Empty(viewModel.Tags);
        // Checks that the delete reached storage and did not just empty the list.
        Assert.Empty(await library.Db.GetNonPrivateTagsWithPhotoCountsAsync());
    }

    [Fact]
    public async Task DuplicateNames_AreCaughtIgnoringCase_AndSystemTagsStayReadOnly()
    {
        await library.Db.TryCreateTagAsync("Beach");
        // Paris is SystemPublic and Secret is Private; the check further down expects Tags to hold
        // only Beach, so neither of these appears there.
        await library.Db.TryCreateTagAsync("Paris", TagType.Location, TagDesignation.SystemPublic);
        await library.Db.TryCreateTagAsync("Secret", TagType.Custom, TagDesignation.Private);
        await viewModel.LoadAsync();

        // The surrounding spaces and the lower case still match Beach, so IsDuplicateName is true
        // and AddTag cannot run.
        viewModel.NewTagName = " beach ";
        Assert.True(viewModel.IsDuplicateName);
        Assert.False(viewModel.AddTagCommand.CanExecute(null));

        Assert.Equal(["Beach"], viewModel.Tags.Select(t => t.Name));
        var paris = Assert.Single(viewModel.SystemPublicTags);
        Assert.False(paris.CanManage);
        Assert.False(viewModel.DeleteTagCommand.CanExecute(paris));

        viewModel.NewTagName = "Sea";
        await viewModel.AddTagCommand.ExecuteAsync(null);
        var sea = viewModel.Tags.Single(t => t.Name == "Sea");
        // BEACH collides with Beach when case is ignored, so the rename is refused and the stored
        // name stays Sea.
        await viewModel.RenameTagCommand.ExecuteAsync(new RenameTagRequest(sea, "BEACH"));
        Assert.Equal("Sea", (await library.Db.GetTagByIdAsync(sea.TagId))!.Name);
    }
}
