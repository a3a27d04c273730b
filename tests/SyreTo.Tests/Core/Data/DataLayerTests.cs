/*
 * Tests DatabaseService against a real SQLite file in a temp folder that is new for each test.
 * InitializeAsync builds settings rooted there, the logger, a context factory and the service,
 * then awaits InitialiseDatabaseAsync, so every test body starts on a database that already
 * exists. Seeding and later checks open their own DbContext from the same factory, while the code
 * under test goes through the service. DisposeAsync disposes the service and clears the SQLite
 * pools before it deletes the folder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SyreTo.Core;
using SyreTo.Core.Configuration;
using SyreTo.Core.DataBase;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.PostProcessing;
using Xunit;

namespace SyreTo.Tests.Core.Data;

/// <summary>DatabaseService on a real SQLite file created by the migrations.</summary>
[Collection("LiveGalleryLogger")]
public sealed class DataLayerTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets its own
    /// GUID-named root and database file.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "syreto-db-" + Guid.NewGuid().ToString("N"));
    private LiveGallerySettings settings = null!;
    private SyreTo_DbContextFactory factory = null!;
    private DatabaseService service = null!;

    public async Task InitializeAsync()
    {
        settings = new LiveGallerySettings { Directory_LiveGalleryRoot = root };
        // Initialize has to run before the service is built, because the service takes
        // LiveGalleryLogger.Instance, which is nullable.
        LiveGalleryLogger.Initialize(new LiveGalleryLoggerConfiguration { LogDirectory = settings.Directory_Logs, SessionTimestamp = "test" });
        factory = new SyreTo_DbContextFactory(settings);
        service = new DatabaseService(factory, settings, LiveGalleryLogger.Instance!);
        // The first test expects this call to leave the file on disk with no pending migrations.
        await service.InitialiseDatabaseAsync();
    }

    public async Task DisposeAsync()
    {
        await service.DisposeAsync();
        // Pooled SQLite connections can keep the file open. Clearing them first lets the delete
        // remove it, and an IOException is swallowed so a leftover folder does not fail the test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Every image is attached to one shared media source, storage directory and volume and is
    /// marked valid. SaveChangesAsync fills in their generated Ids, so callers can read image.Id
    /// from the returned list.
    /// </summary>
    private async Task<List<ImageEntity>> SeedImagesAsync(params ImageEntity[] images)
    {
        using var db = factory.CreateDbContext();
        var directory = new StorageDirectory { DirectoryName = "photos", StorageVolume = new StorageVolume { VolumeName = "/" } };
        var source = new MediaSourceDirectoryEntity { Path = "/photos", StorageDirectories = [directory] };
        foreach (var image in images)
        {
            image.MediaSourceDirectoryEntity = source;
            image.StorageDirectory = directory;
            image.IsValidImage = true;
        }
        db.ImageEntities.AddRange(images);
        await db.SaveChangesAsync();
        return [.. images];
    }

    [Fact]
    public void Factory_KeepsSyreToDbInsideTheDataFolder_AndMigrationsMatchTheModel()
    {
        // The database path is root/Data/SyreTo.db.
        Assert.Equal(Path.Combine(root, "Data", "SyreTo.db"), factory.DBDirectoryAndFileName);
        Assert.True(File.Exists(factory.DBDirectoryAndFileName));

        using var db = factory.CreateDbContext();
        Assert.Empty(db.Database.GetPendingMigrations());
        Assert.False(db.Database.HasPendingModelChanges());

        // The connection is taken before the context is disposed, so the test can show that
        // disposing a context leaves it Closed rather than holding the file.
        var connection = db.Database.GetDbConnection();
        db.Dispose();
        Assert.Equal(System.Data.ConnectionState.Closed, connection.State);
    }

    [Fact]
    public async Task LibraryStats_CountImagesGpsAndExtensions()
    {
        // One image has GPS and a 2020 date, the other has neither GPS nor that year (2021), which
        // gives 1 of 2 with GPS and two different years.
        await SeedImagesAsync(
            new ImageEntity { FileName = "a.jpg", Latitude = 1, Longitude = 2, DateImageCreated = new DateTime(2020, 5, 1) },
            new ImageEntity { FileName = "b.png", DateImageCreated = new DateTime(2021, 5, 1) });

        LibraryStats stats = await service.GetLibraryStatsAsync();

        Assert.Equal(2, stats.TotalImages);
        Assert.Equal(1, stats.ImagesWithGps);
        Assert.Equal(0, stats.NearDuplicateCount);
        // Extension order is not checked, so it is sorted first. Years are compared as returned,
        // newest first.
        Assert.Equal([".jpg", ".png"], stats.ByFileExtension.Select(c => c.Label).Order());
        Assert.Equal(["2021", "2020"], stats.ByYear.Select(c => c.Label));
        // Both seeded images share one folder, so the folder statistics hold a single entry with a
        // count of 2.
        Assert.Equal(2, (await service.GetFolderServiceStatisticsAsync()).Single().MediaItemsCount);
    }

    [Fact]
    public async Task Recluster_GroupsCloseEncodingsIntoOnePerson_AndSplitsFarOnes()
    {
        var image = (await SeedImagesAsync(new ImageEntity { FileName = "group.jpg" }))[0];
        using (var db = factory.CreateDbContext())
        {
            // [0,0] and [0.1,0] are 0.1 apart, while [5,5] is about 7.07 from each of them.
            // Against the 0.5 threshold below, the test expects two clusters.
            foreach (float[] vector in new[] { new[] { 0f, 0f }, new[] { 0.1f, 0f }, new[] { 5f, 5f } })
            {
                db.Faces.Add(new FaceEntity
                {
                    ImageId = image.Id,
                    FaceEncoding = new FaceEncodingEntity { EncodingData = FaceClusteringService.FloatArrayToByteArray(vector) },
                });
            }
            await db.SaveChangesAsync();
        }

        FaceIdentityReclusterSummary summary = await service.ReclusterFacePeopleAsync(0.5);

        Assert.Equal(2, summary.ClusterCount);
        Assert.Equal(2, summary.NewPeopleCreated);
        using var check = factory.CreateDbContext();
        // Ordering by Id follows the insertion order of the vectors, so people[0] and people[1]
        // are the two close encodings.
        var people = await check.Faces.OrderBy(f => f.Id).Select(f => f.PersonId).ToListAsync();
        Assert.Equal(people[0], people[1]);
        Assert.NotEqual(people[0], people[2]);
    }
}
