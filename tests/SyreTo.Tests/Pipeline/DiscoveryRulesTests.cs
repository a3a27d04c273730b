/*
 * These tests check folder scanning and discovered-file storage on a throwaway gallery under a
 * GUID-named temp folder. ScanAsync runs FileSystemService's scan into an unbounded channel and
 * collects what it wrote, along with the count the scan reports through its callback. The last
 * test skips the scanner and calls DatabaseService's discovered-file handler directly, checking
 * that handing in the same path a second time stores nothing. Dispose clears the SQLite pools
 * before deleting the folder, because pooled connections can keep the database file open.
 */
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using SyreTo.Core;
using SyreTo.Core.Configuration;
using SyreTo.Core.DataBase;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.Ingestion;
using Xunit;

namespace SyreTo.Tests.Pipeline;

/// <summary>Folder scan and discovered-file persistence, the rules file discovery rests on.</summary>
[Collection("LiveGalleryLogger")]
public sealed class DiscoveryRulesTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. xUnit builds a new instance for each
    /// test, so every test gets its own root.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "syreto-discovery-" + Guid.NewGuid().ToString("N"));
    private readonly LiveGallerySettings settings;
    private readonly DatabaseService db;

    public DiscoveryRulesTests()
    {
        settings = new LiveGallerySettings { Directory_LiveGalleryRoot = Path.Combine(root, "gallery") };
        // The Collection attribute keeps classes that share the static LiveGalleryLogger from
        // running in parallel, so re-initialising it here does not disturb another test.
        LiveGalleryLogger.Initialize(new LiveGalleryLoggerConfiguration { LogDirectory = settings.Directory_Logs, SessionTimestamp = "test" });
        db = new DatabaseService(new SyreTo_DbContextFactory(settings), settings, LiveGalleryLogger.Instance!);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        // Only IOException is swallowed, so a file that is still locked does not fail the test.
        // Any other exception still propagates.
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    private async Task<(List<FileDiscoveredResult> Written, int Total)> ScanAsync(string folder, HashSet<string> known)
    {
        var channel = Channel.CreateUnbounded<IPhotoProcessingResult>();
        // The count starts at -1, so a test can tell "callback never ran" apart from "reported
        // zero". The missing-folder test expects 0, which proves the callback ran.
        int total = -1;
        // The first test checks that each written result carries this Id.
        var source = new MediaSourceDirectoryEntity { Id = 7, Path = folder };
        using var scanner = new FileSystemService(source, known, settings, LiveGalleryLogger.Instance!, count => total = count, db);
        await scanner.StartMonitoringAsync(channel.Writer, CancellationToken.None);
        // Completing the writer after the scan returns lets ReadAllAsync finish. Without it, the
        // read would wait forever.
        channel.Writer.Complete();
        return ((await channel.Reader.ReadAllAsync().ToListAsync()).Cast<FileDiscoveredResult>().ToList(), total);
    }

    [Fact]
    public async Task Scan_WritesOnlyNewVisibleImagesOfLicensedFormats_AndCountsAllImagesFound()
    {
        string folder = Path.Combine(root, "photos");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        Directory.CreateDirectory(Path.Combine(folder, ".cache"));
        foreach (var name in new[] { "new.jpg", "known.JPG", "sub/deep.png", "scan.tif", "notes.txt", ".hidden.jpg", ".cache/c.jpg" })
            File.WriteAllBytes(Path.Combine(folder, name), [0xFF, 0xD8, 0xFF, 0xD9]);

        // The known set holds known.JPG's exact path, so that file is skipped even though its
        // extension is uppercase.
        var (written, total) = await ScanAsync(folder, [Path.Combine(folder, "known.JPG")]);

        // .tif is outside the free licence; .txt is no image; dot-files and dot-folders are hidden.
        Assert.Equal(["deep.png", "new.jpg"], written.Select(r => r.FileName).Order());
        Assert.All(written, r => Assert.Equal(7, r.MediaSourceDirectoryEntityId));
        // The total counts licensed, visible images, including the known one: new.jpg, known.JPG
        // and sub/deep.png make 3.
        Assert.Equal(3, total);
    }

    [Fact]
    public async Task Scan_OfMissingFolder_WritesNothing_AndReportsZero()
    {
        // The "unplugged" folder is never created. The scan still returns normally and reports 0.
        var (written, total) = await ScanAsync(Path.Combine(root, "unplugged"), []);

        Assert.Empty(written);
        Assert.Equal(0, total);
    }

    [Fact]
    public async Task DiscoveredFiles_AreStoredOnce_UnderTheirMediaSource_AndListedAsKnownPaths()
    {
        // Only this test creates the schema, because it is the only one that stores rows.
        await db.InitialiseDatabaseAsync();
        string folder = Path.Combine(root, "photos", "2024");
        Directory.CreateDirectory(folder);
        // The source is the parent "photos", while the file sits in "photos/2024". This checks
        // that a file in a subfolder is stored under the media source that contains it.
        var source = await db.AddMediaSourceDirectoryAsync(Path.Combine(root, "photos"));
        string path = Path.Combine(folder, "a.jpg");
        File.WriteAllBytes(path, [0xFF, 0xD8, 0xFF, 0xD9]);
        // Each call builds a fresh object with the same path, so the second handler call can only
        // be recognised as a duplicate by its path.
        FileDiscoveredResult Found() => new() { FilePath = path, FileName = "a.jpg", MediaSourceDirectoryEntityId = source.Id };

        var first = await db.HandleFileDiscoveredResultAsync([Found()], CancellationToken.None);
        var second = await db.HandleFileDiscoveredResultAsync([Found()], CancellationToken.None);

        Assert.Single(first);
        // The second call returns nothing because the path is already stored.
        Assert.Empty(second);
        Assert.Equal(source.Id, first[0].MediaSourceDirectoryEntityId);
        // The known-path lookup returns exactly the stored path, the kind of set ScanAsync passes
        // to the scanner as known.
        Assert.Equal([path], await db.GetExistingImagePathsForMediaSourceDirectoryEntityAsync(source.Id, CancellationToken.None));
    }
}
