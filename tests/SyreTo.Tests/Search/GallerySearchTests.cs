/*
 * Tests the gallery search against a fresh TestLibrary of five photos: a, b and e in March 2024, c
 * in December 2023, d undated, and e without a thumbnail. Most tests use the thumbnails-only
 * filter, which leaves four images. Results are checked through Names, which turns rows back into
 * file names and "#" header keys, so expected row lists can be written out in order. Other tests
 * cover tag and person filters, removal after a rescan, and the search cache, which is emptied
 * only by ClearCache.
 */
using System.Threading.Channels;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Models.Gallery;
using SyreTo.Core.Services.Ingestion;
using SyreTo.Winui3.Services.Display;
using Xunit;

namespace SyreTo.Tests.Search;

/// <summary>The gallery page's search: month groups, the flat row stream in pages, tag and person filters.</summary>
[Collection("LiveGalleryLogger")]
public sealed class GallerySearchTests : IAsyncLifetime
{
    private TestLibrary library = null!;

    public async Task InitializeAsync()
    {
        // d.jpg has no date and goes to the date-unknown group. Thumbnail: false leaves e.jpg out
        // of every search that uses ThumbnailsOnly.
        library = await TestLibrary.CreateAsync(
            new Photo("a.jpg", "2024:03:05 10:00:00", "Canon EOS R5"),
            new Photo("b.jpg", "2024:03:20 09:00:00"),
            new Photo("c.jpg", "2023:12:24 18:00:00"),
            new Photo("d.jpg", null),
            new Photo("e.jpg", "2024:03:10 12:00:00", Thumbnail: false));
    }

    public async Task DisposeAsync() => await library.DisposeAsync();

    private static SearchFilter GalleryFilter() => new() { GroupBy = GroupingMode.Day, ThumbnailsOnly = true };

    /// <summary>
    /// Headers come out as "#" plus their key, and tiles as the file name found by a reverse lookup
    /// in library.Ids. Single throws if a tile's id is not in the map.
    /// </summary>
    private List<string> Names(IEnumerable<IGalleryRow> rows) => rows
        .Select(row => row is GroupHeaderRow header ? "#" + header.Key : library.Ids.Single(id => id.Value == ((ImageTileRow)row).Image.Id).Key)
        .ToList();

    [Fact]
    public async Task Gallery_GroupsByMonthNewestFirst_UndatedLast_AndLoadsTheRowsInPages()
    {
        var snapshot = await library.Search.GetGallerySnapshotAsync(GalleryFilter());

        Assert.Equal(["2024-03", "2023-12", "date-unknown"], snapshot.Groups.Select(g => g.Key));
        // StartIndex counts header rows too: #2024-03 is at 0, b and a at 1–2, #2023-12 at 3, c at
        // 4, #date-unknown at 5 and d at 6. That is 7 rows holding 4 images.
        Assert.Equal([0, 3, 5], snapshot.Groups.Select(g => g.StartIndex));
        Assert.Equal(4, snapshot.TotalImageCount);
        Assert.Equal(7, snapshot.TotalRowCount);

        var rows = new GalleryRowCollection();
        await rows.LoadMoreAsync(library.Search, GalleryFilter(), library.Settings.Directory_Thumbnails);
        // Within a month the newest comes first, so b (20 March) is before a (5 March). One
        // LoadMoreAsync brings all seven rows, which leaves HasMore false.
        Assert.Equal(["#2024-03", "b.jpg", "a.jpg", "#2023-12", "c.jpg", "#date-unknown", "d.jpg"], Names(rows));
        Assert.False(rows.HasMore);

        // Offset 2 and count 3 take rows 2 to 4. FlatIndex is that same row position, headers
        // included, so a.jpg is 2 and c.jpg is 4.
        var page = await library.Search.GetFlatGalleryStreamAsync(GalleryFilter(), library.Settings.Directory_Thumbnails, 2, 3);
        Assert.Equal(["a.jpg", "#2023-12", "c.jpg"], Names(page.Rows));
        Assert.Equal([2, 4], page.Rows.OfType<ImageTileRow>().Select(r => r.FlatIndex));
    }

    [Fact]
    public async Task Gallery_FiltersByTag_AndByPerson()
    {
        var tag = await library.Db.TryCreateTagAsync("Holiday");
        await library.Db.BulkTagImagesAsync(tag!.Id, [library.Ids["a.jpg"], library.Ids["c.jpg"]]);
        await library.AddFacesAsync(("b.jpg", 1), ("c.jpg", 1), ("a.jpg", 2));
        var person = (await library.Db.GetPeopleSegmentAsync(0, 10)).Single(p => p.Faces.Count == 2);

        var byTag = GalleryFilter();
        byTag.TagIds = [tag.Id];
        var tagRows = await library.Search.GetFlatGalleryStreamAsync(byTag, library.Settings.Directory_Thumbnails, 0, 100);
        // Only months that hold a match get a header, and 2024-03 now holds a.jpg alone.
        Assert.Equal(["#2024-03", "a.jpg", "#2023-12", "c.jpg"], Names(tagRows.Rows));

        var byPerson = GalleryFilter();
        byPerson.PersonIds = [person.Id];
        var snapshot = await library.Search.GetGallerySnapshotAsync(byPerson);
        Assert.Equal(2, snapshot.TotalImageCount);
        var personRows = await library.Search.GetFlatGalleryStreamAsync(byPerson, library.Settings.Directory_Thumbnails, 0, 100);
        Assert.Equal(["#2024-03", "b.jpg", "#2023-12", "c.jpg"], Names(personRows.Rows));

        // Two people together, then one id that equals their ids combined bit by bit: each
        // selection counts its own images.
        var people = (await library.Db.GetPeopleSegmentAsync(0, 10)).Select(p => p.Id).ToList();
        // Faces put b and c on one person and a on the other, so a filter listing both ids counts
        // three images: an image matches if it has any of the listed people.
        Assert.Equal(3, await library.Search.GetCountAsync(new SearchFilter { PersonIds = people }));
        Assert.Equal(0, await library.Search.GetCountAsync(new SearchFilter { PersonIds = [people[0] ^ people[1]] }));
    }

    [Fact]
    public async Task PhotoDeletedFromDisk_LeavesTheGallery_AfterTheNextScan()
    {
        var source = (await library.Db.GetMediaSourceDirectoriesAsync(CancellationToken.None)).Single();
        File.Delete(Path.Combine(source.Path, "b.jpg"));
        // b.jpg is gone from disk but still in the database, so the scan finds a known path with
        // no file.
        var known = await library.Db.GetExistingImagePathsForMediaSourceDirectoryEntityAsync(source.Id, CancellationToken.None);
        IReadOnlyList<int>? deleted = null;
        // The callback records the ids the scan reports as deleted.
        using var scanner = new FileSystemService(source, known, library.Settings, LiveGalleryLogger.Instance!, null, library.Db, ids => deleted = ids);
        await scanner.StartMonitoringAsync(Channel.CreateUnbounded<IPhotoProcessingResult>().Writer, CancellationToken.None);

        Assert.Equal([library.Ids["b.jpg"]], deleted);
        // No search ran earlier in this test, so this snapshot is not a cached one, and it counts
        // three images.
        Assert.Equal(3, (await library.Search.GetGallerySnapshotAsync(GalleryFilter())).TotalImageCount);
    }

    [Fact]
    public async Task TagGallery_OpenedAfterAllPhotos_CountsOnlyTheTaggedPhotos()
    {
        var tag = await library.Db.TryCreateTagAsync("Family");
        await library.Db.BulkTagImagesAsync(tag!.Id, [library.Ids["a.jpg"], library.Ids["c.jpg"]]);
        // The unfiltered snapshot is taken first. The tag search after it still counts 2, so the
        // cached all-photos result does not answer a different filter.
        Assert.Equal(4, (await library.Search.GetGallerySnapshotAsync(GalleryFilter())).TotalImageCount);

        var byTag = GalleryFilter();
        byTag.TagIds = [tag.Id];
        Assert.Equal(2, (await library.Search.GetGallerySnapshotAsync(byTag)).TotalImageCount);
    }

    [Fact]
    public async Task MonthHeaders_CountImagesWithoutThumbnails_ButListOnlyThumbnailTiles()
    {
        // An empty filter has no ThumbnailsOnly, so e.jpg is counted.
        var snapshot = await library.Search.GetGallerySnapshotAsync(new SearchFilter());

        var march = snapshot.Groups[0];
        // March holds a, b and e, which is three images, but only a and b have thumbnails.
        Assert.Equal((3, 2), (march.ImageCount, march.ThumbnailCount));
        Assert.Equal(5, snapshot.TotalImageCount);
        // e.jpg adds to the image count but gets no tile row, so there are still 7 rows, as with
        // the thumbnails-only filter.
        Assert.Equal(7, snapshot.TotalRowCount);
    }

    [Fact]
    public async Task CachedResults_StayUntilClearCache()
    {
        var tag = await library.Db.TryCreateTagAsync("Later");
        var filter = new SearchFilter { TagIds = [tag!.Id] };
        // This first count of 0 is cached for the filter, so tagging d.jpg after it does not
        // change the next result until ClearCache runs.
        Assert.Equal(0, await library.Search.GetCountAsync(filter));

        await library.Db.BulkTagImagesAsync(tag.Id, [library.Ids["d.jpg"]]);
        Assert.Equal(0, await library.Search.GetCountAsync(filter));

        library.Search.ClearCache();
        Assert.Equal(1, await library.Search.GetCountAsync(filter));
    }
}
