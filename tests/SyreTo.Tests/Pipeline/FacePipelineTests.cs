/*
 * These are two end-to-end ingestion runs of LiveGalleryManager, using the tiny ONNX models
 * written by TinyOnnx and solid-colour 640x480 JPEGs. The first test runs once and then inspects
 * the database with raw SQL over a separate, unpooled connection. The second test runs twice on
 * the same settings, first without models and then with them, and expects the face to appear on
 * the later run. Each run awaits StartAllAsync with autoCompleteIngestion under a 90-second
 * WaitAsync, which throws TimeoutException if ingestion stalls. Dispose clears the SQLite pools so
 * the temp folder can be deleted.
 */
using Xunit;
using Microsoft.Data.Sqlite;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SyreTo.Core.Configuration;
using SyreTo.Core.Logging;
using SyreTo.Core.Services;
using SyreTo.Core.Services.Ingestion;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator;
using SyreTo.Core.Services.Telemetry;

namespace SyreTo.Tests.Pipeline;

/// <summary>
/// The face stage on tiny ONNX models the test writes: detection, alignment and embedding in
/// FacialRecognitionService, then identity resolution, in a run wired as the worker wires it.
/// </summary>
[Collection("LiveGalleryLogger")]
public sealed class FacePipelineTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "syreto-faces-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task IngestionRun_DetectsEmbedsAndResolvesTheSameFaceToOnePerson()
    {
        string models = Path.Combine(root, "models");
        string photos = Path.Combine(root, "photos");
        Directory.CreateDirectory(models);
        Directory.CreateDirectory(photos);
        TinyOnnx.WriteDetector(Path.Combine(models, FacialRecognitionService.DetectionModelFileName));
        TinyOnnx.WriteEncoder(Path.Combine(models, FacialRecognitionService.RecognitionModelFileName));
        foreach (var name in new[] { "a.jpg", "b.jpg" })
        {
            // Every pixel has the same colour, so the face chips cut from both images have the
            // same mean colour. The test encoder maps that colour to one embedding.
            using var image = new Image<Rgb24>(640, 480, new Rgb24(200, 150, 120));
            image.SaveAsJpeg(Path.Combine(photos, name));
        }

        // FaceModelsPath points at the folder the two models were just written into, under the
        // file names FacialRecognitionService declares.
        var settings = new LiveGallerySettings { Directory_LiveGalleryRoot = Path.Combine(root, "gallery"), FaceModelsPath = models };
        LiveGalleryLogger.Initialize(new LiveGalleryLoggerConfiguration { LogDirectory = settings.Directory_Logs, SessionTimestamp = "test" });
        // applyMigrations: true creates the schema in the fresh database under the gallery root.
        var manager = new LiveGalleryManager(settings, NewTelemetry(settings), LiveGalleryLogger.Instance!, applyMigrations: true);
        await manager.InitializeAsync(CancellationToken.None);
        await manager.DatabaseService.AddMediaSourceDirectoryAsync(photos);
        var completed = new TaskCompletionSource();
        // The handler is attached before StartAllAsync so the event cannot be missed. TrySetResult
        // does not throw if the event is raised more than once.
        manager.ServiceOrchestrator.AllWorkCompleted += (_, _) => completed.TrySetResult();

        await manager.ServiceOrchestrator.StartAllAsync(CancellationToken.None, autoCompleteIngestion: true).WaitAsync(TimeSpan.FromSeconds(90));

        // This is checked right after StartAllAsync returns, so AllWorkCompleted must already have
        // been raised by then.
        Assert.True(completed.Task.IsCompleted);
        // Pooling=False makes this connection release the database file when it is disposed,
        // before Dispose deletes the folder.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(settings.Directory_Data, "SyreTo.db")};Pooling=False");
        connection.Open();
        long Scalar(string sql)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            // ExecuteScalar returns an object, and Convert.ToInt64 turns SQLite's integer result
            // into a long.
            return Convert.ToInt64(command.ExecuteScalar());
        }
        // One face per image, at the detector's box (240,160)-(400,320), with a 512-float encoding.
        Assert.Equal(2, Scalar("SELECT COUNT(*) FROM Faces WHERE \"Left\" = 240 AND Top = 160 AND \"Right\" = 400 AND Bottom = 320"));
        // SQL length() counts a blob in bytes, and 512 floats take 4 bytes each, so the encoding
        // is 2048 bytes.
        Assert.Equal(2, Scalar("SELECT COUNT(*) FROM FaceEncodings WHERE length(EncodingData) = 2048"));
        // Both faces carry the same embedding, so identity resolution puts them on one person.
        Assert.Equal(1, Scalar("SELECT COUNT(DISTINCT PersonId) FROM Faces"));
        // The identity stage must record one successful result per image: two images give two
        // rows.
        Assert.Equal(2, Scalar("SELECT COUNT(*) FROM ImageProcessingServiceResults r JOIN ImageProcessingServices s ON s.Id = r.ServiceId WHERE s.ServiceName = 'FaceIdentityResolutionService' AND r.Success = 1"));
        // One cropped face file is expected per detected face.
        Assert.Equal(2, Directory.GetFiles(settings.Directory_CroppedFaces).Length);
    }

    [Fact]
    public async Task ImagesRunBeforeTheModelsArrived_GetFacesOnALaterRun()
    {
        // The models folder does not exist yet, so the first run finds no model files.
        string models = Path.Combine(root, "models");
        string photos = Path.Combine(root, "photos");
        Directory.CreateDirectory(photos);
        using (var image = new Image<Rgb24>(640, 480, new Rgb24(200, 150, 120)))
            image.SaveAsJpeg(Path.Combine(photos, "a.jpg"));
        var settings = new LiveGallerySettings { Directory_LiveGalleryRoot = Path.Combine(root, "gallery"), FaceModelsPath = models };
        LiveGalleryLogger.Initialize(new LiveGalleryLoggerConfiguration { LogDirectory = settings.Directory_Logs, SessionTimestamp = "test" });
        // Each call builds a new manager on the same settings, so the second run opens the same
        // database and registers the photos folder again.
        async Task<LiveGalleryManager> RunAsync()
        {
            var manager = new LiveGalleryManager(settings, NewTelemetry(settings), LiveGalleryLogger.Instance!, applyMigrations: true);
            await manager.InitializeAsync(CancellationToken.None);
            await manager.DatabaseService.AddMediaSourceDirectoryAsync(photos);
            await manager.ServiceOrchestrator.StartAllAsync(CancellationToken.None, autoCompleteIngestion: true).WaitAsync(TimeSpan.FromSeconds(90));
            return manager;
        }

        await RunAsync();
        Directory.CreateDirectory(models);
        TinyOnnx.WriteDetector(Path.Combine(models, FacialRecognitionService.DetectionModelFileName));
        TinyOnnx.WriteEncoder(Path.Combine(models, FacialRecognitionService.RecognitionModelFileName));
        var later = await RunAsync();

        // Exactly one face means the already-ingested image went through the face stage once the
        // models appeared, and only once.
        Assert.Equal(1, await later.DatabaseService.GetTotalFaceCountAsync());
    }

    /// <summary>
    /// Telemetry gets its own DatabaseService, built over a new context factory on the same
    /// settings.
    /// </summary>
    private static TelemetryService NewTelemetry(LiveGallerySettings settings)
        => new(new SyreTo.Core.DataBase.DatabaseService(new SyreTo.Core.SyreTo_DbContextFactory(settings), settings, LiveGalleryLogger.Instance!), LiveGalleryLogger.Instance!);
}
