/*
 * Photo records describe the inputs, and TestLibrary.CreateAsync turns them into a database under
 * a GUID-named temp root. It calls DatabaseService's handlers in the worker's order: schema, stage
 * registration, media source, discovery, metadata and thumbnails. Ids maps file names to the ids
 * returned by discovery, and every later handler looks them up, so discovery must come first.
 * AddFacesAsync adds face results after creation. DisposeAsync disposes the service, clears the
 * pools and deletes the folder.
 */
using Microsoft.Data.Sqlite;
using SyreTo.Core;
using SyreTo.Core.Configuration;
using SyreTo.Core.DataBase;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.Search;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator;
using Microsoft.Extensions.Caching.Memory;

namespace SyreTo.Tests.Search;

/// <summary>A photo to put in the test library: file name, EXIF date taken (null = none), camera model.</summary>
internal sealed record Photo(string Name, string? Taken, string? Model = null, bool Thumbnail = true);

/// <summary>
/// A library on a temporary SQLite file, filled the way the worker fills it: files discovered in a
/// media folder, then the metadata, thumbnail and face results handed to DatabaseService's handlers.
/// </summary>
internal sealed class TestLibrary : IAsyncDisposable
{
    private TestLibrary(string root)
    {
        Root = root;
        Settings = new LiveGallerySettings { Directory_LiveGalleryRoot = root, EnableFacialRecognition = true };
        LiveGalleryLogger.Initialize(new LiveGalleryLoggerConfiguration { LogDirectory = Settings.Directory_Logs, SessionTimestamp = "test" });
        Factory = new SyreTo_DbContextFactory(Settings);
        Db = new DatabaseService(Factory, Settings, LiveGalleryLogger.Instance!);
        // Because SizeLimit is set, MemoryCache requires every entry to declare a Size, or adding
        // it throws.
        Search = new SearchService(Factory, new MemoryCache(new MemoryCacheOptions { SizeLimit = 50 * 1024 * 1024 }), Settings);
    }

    public string Root { get; }
    public LiveGallerySettings Settings { get; }
    public SyreTo_DbContextFactory Factory { get; }
    public DatabaseService Db { get; }
    public SearchService Search { get; }
    /// <summary>Image id by file name.</summary>
    public Dictionary<string, int> Ids { get; } = new();

    public static async Task<TestLibrary> CreateAsync(params Photo[] photos)
    {
        var library = new TestLibrary(Path.Combine(Path.GetTempPath(), "syreto-search-" + Guid.NewGuid().ToString("N")));
        await library.Db.InitialiseDatabaseAsync();
        // As the worker's orchestrator does: register the program's processing stages first.
        var stages = PhotoProcessingService_Provider.GetAll_IPhotoProcessingService(library.Db, library.Settings, LiveGalleryLogger.Instance!, CancellationToken.None);
        await library.Db.SyncImageProcessingServicesAsync(stages, CancellationToken.None);

        string folder = Path.Combine(library.Root, "Photos");
        Directory.CreateDirectory(folder);
        var source = await library.Db.AddMediaSourceDirectoryAsync(folder);
        // Each photo gets a file on disk with the same four bytes whatever its extension, so c.png
        // holds the same bytes as the JPEGs.
        var discovered = photos.Select(photo =>
        {
            string path = Path.Combine(folder, photo.Name);
            File.WriteAllBytes(path, [0xFF, 0xD8, 0xFF, 0xD9]);
            return new FileDiscoveredResult { FilePath = path, FileName = photo.Name, MediaSourceDirectoryEntityId = source.Id };
        }).ToList();
        // Names are taken from the entities discovery returns. A photo missing from that return
        // would make the later Ids lookups throw KeyNotFoundException.
        foreach (var image in await library.Db.HandleFileDiscoveredResultAsync(discovered, CancellationToken.None))
            library.Ids[image.FileName] = image.Id;

        // Null values are filtered out, so a photo gets only the tags it has. For example, c.png
        // with no date and no model gets only Image Width.
        await library.Db.HandleMetaDataResultAsync(photos.Select(photo => new MetaDataResult
        {
            WorkItemId = library.Ids[photo.Name],
            Success = true,
            MetaDataItems = new[] { ("Date/Time Original", photo.Taken), ("Model", photo.Model), ("Image Width", "4000") }
                .Where(item => item.Item2 != null)
                .Select(item => new MetaDataItem { Group = "Exif IFD0", Key = item.Item1, Value = item.Item2! })
                .ToList()
        }).ToList(), CancellationToken.None);

        // Only photos with Thumbnail set get a result, so the Photo("c.png", null, Thumbnail:
        // false) passed to CreateAsync ends up with no thumbnail.
        await library.Db.HandleThumbnailCreationResultAsync(photos.Where(photo => photo.Thumbnail).Select(photo => new ThumbnailCreationResult
        {
            WorkItemId = library.Ids[photo.Name],
            Success = true,
            IsValidImage = true,
            OriginalImage_Width = 4000,
            OriginalImage_Height = 3000,
            ThumbnailModel = new ThumbnailItem { FileName = photo.Name + ".thumb.jpg", Width = 256, Height = 192 }
        }).ToList(), CancellationToken.None);

        return library;
    }

    /// <summary>Faces as the face stage reports them; faces with close encodings end up as one person.</summary>
    public Task AddFacesAsync(params (string Photo, float Direction)[] faces)
        => Db.HandleFacialRecognitionResultAsync(faces.GroupBy(face => face.Photo).Select(group => new FacialRecognitionResult
        {
            WorkItemId = Ids[group.Key],
            Success = true,
            IsValidImage = true,
            Faces = group.Select(face => new FaceRegion { X = 10, Y = 10, Width = 50, Height = 50, Encoding = Encoding(face.Direction) }).ToList()
        }).ToList(), CancellationToken.None);

    /// <summary>
    /// This builds a one-hot 512-vector at index (int)direction: equal directions give identical
    /// vectors, and different ones give orthogonal vectors. The cast truncates (1.7 becomes 1), and
    /// values outside 0-511 throw IndexOutOfRangeException.
    /// </summary>
    private static float[] Encoding(float direction)
    {
        var vector = new float[512];
        vector[(int)direction] = 1f;
        return vector;
    }

    public async ValueTask DisposeAsync()
    {
        // The service is disposed before the pools are cleared, so its connections are back in the
        // pool when ClearAllPools runs.
        await Db.DisposeAsync();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
