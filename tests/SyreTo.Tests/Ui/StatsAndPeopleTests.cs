/*
 * Each test gets a fresh TestLibrary from InitializeAsync: three photos and four faces with
 * directions 1, 1, 2 and 3. The tests expect these faces to resolve to three people, one of whom
 * holds two faces. The tests then run StatsViewModel, TelemetryService and PeopleMergeViewModel
 * against that data. IAsyncLifetime lets xUnit await setup and disposal around every test.
 */
using CommunityToolkit.Mvvm.Input;
using SyreTo.Core.Ipc;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.Telemetry;
using SyreTo.Tests.Search;
using SyreTo.Winui3.ViewModels;
using Xunit;

namespace SyreTo.Tests.Ui;

/// <summary>The statistics page and the people screens on a filled library.</summary>
[Collection("LiveGalleryLogger")]
public sealed class StatsAndPeopleTests : IAsyncLifetime
{
    /// <summary>
    /// The field stays null until InitializeAsync sets it before each test.
    /// </summary>
    private TestLibrary library = null!;

    public async Task InitializeAsync()
    {
        library = await TestLibrary.CreateAsync(
            new Photo("a.jpg", "2024:03:05 10:00:00", "Canon EOS R5"),
            new Photo("b.jpg", "2023:12:24 18:00:00"),
            new Photo("c.png", null, Thumbnail: false));
        // The two direction-1 faces on a.jpg and b.jpg share an encoding and form one person,
        // while directions 2 and 3 give one person each. Faces end up on two of the three images.
        await library.AddFacesAsync(("a.jpg", 1), ("b.jpg", 1), ("b.jpg", 2), ("a.jpg", 3));
    }

    public async Task DisposeAsync() => await library.DisposeAsync();

    [Fact]
    public async Task Stats_LoadTotalsCoverageAndBreakdowns()
    {
        // No worker process is started; the assertions cover values read from the database.
        var viewModel = new StatsViewModel(library.Db, new IpcClient("SyreTo.Worker", LiveGalleryLogger.Instance!));

        // RefreshCommand is cast so the test can await the load.
        await ((IAsyncRelayCommand)viewModel.RefreshCommand).ExecuteAsync(null);

        Assert.Null(viewModel.ErrorMessage);
        Assert.Equal(3, viewModel.TotalImages);
        // Only 2 of the 3 images have thumbnails, because c.png was created without one.
        Assert.Equal(2, viewModel.ImagesWithThumbnails);
        Assert.Equal(2, viewModel.ImagesWithFaces);
        Assert.Equal([".jpg", ".png"], viewModel.ByFileExtension.Select(c => c.Label).Order());
        Assert.NotEmpty(viewModel.SnapshotTime);
    }

    [Fact]
    public async Task ShellCounts_ComeFromTelemetry_WithOneChangeEventPerLoad()
    {
        using var telemetry = new TelemetryService(library.Db, LiveGalleryLogger.Instance!);
        var events = new List<StatsChangedEventArgs>();
        telemetry.StatsChanged += (_, e) => events.Add(e);

        await telemetry.InitializeAsync();

        // The expected counts are 3 media items and the 3 people formed from the four faces.
        Assert.Equal((3, 3), (telemetry.DatabaseStats.TotalMediaItems, telemetry.DatabaseStats.TotalPeople));
        Assert.All(events, e => Assert.Equal(StatsCategory.Database, e.Category));
        // InitializeAsync is expected to raise StatsChanged exactly twice here, each time in the
        // Database category.
        Assert.Equal(2, events.Count);
    }

    [Fact]
    public async Task People_ListByFaceCount_ThenMergeIntoOneNamedPerson()
    {
        var people = (await library.Db.GetPeopleSegmentAsync(0, 50)).Select(PersonModel.FromEntity).ToList();
        // People are listed by face count, largest first, so the two-face person comes first.
        Assert.Equal([2, 1, 1], people.Select(p => p.FaceCount));
        Assert.Equal(3, await library.Db.GetTotalPeopleCountAsync());

        var merge = new PeopleMergeViewModel(library.Db);
        // The ids are passed out of order, and the merged person is expected to keep the first id
        // passed, people[1].Id.
        await merge.LoadAsync([people[1].Id, people[0].Id, people[2].Id]);
        merge.EditableName = "Anna";
        Assert.True(merge.CanMerge);
        // The total is 1 + 2 + 1 = 4 faces across the three people.
        Assert.Equal(4, merge.TotalFacesToMerge);

        Assert.True(await merge.MergeAsync());

        var after = Assert.Single(await library.Db.GetPeopleSegmentAsync(0, 50));
        Assert.Equal((people[1].Id, "Anna", 4), (after.Id, after.Name, after.Faces.Count));
    }

    [Fact]
    public async Task MergeUnderAnotherPersonsName_MergesIntoThatPerson()
    {
        var people = await library.Db.GetPeopleSegmentAsync(0, 50);
        // people[2] is named Bob but stays outside the merge set.
        await library.Db.UpdatePersonNameAsync(people[2].Id, "Bob");
        var merge = new PeopleMergeViewModel(library.Db);
        await merge.LoadAsync([people[0].Id, people[1].Id]);

        // Lowercase "bob" still counts as a duplicate of "Bob". The merge then folds people[0] and
        // people[1] into Bob, leaving one person with 2 + 1 + 1 = 4 faces under the stored
        // spelling.
        merge.EditableName = "bob";
        Assert.True(merge.HasDuplicateName);
        Assert.True(await merge.MergeAsync());

        var bob = Assert.Single(await library.Db.GetPeopleSegmentAsync(0, 50));
        Assert.Equal(("Bob", 4), (bob.Name, bob.Faces.Count));
    }
}
