using Xunit;
using SyreTo.Core.Helpers;
using SyreTo.Core.Ipc;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator;

namespace SyreTo.Tests.Worker;

/// <summary>
/// The worker as a user runs it: its own process, settings file and database, driven over the
/// named pipe `SyreTo.Worker` by Core's IpcClient. One worker at a time can own the pipe.
/// </summary>
[Collection("LiveGalleryLogger")]
public sealed class WorkerIpcTests
{
    [Fact]
    public async Task Start_IngestsTheFolder_ThenReportsAllWorkCompleted()
    {
        await using var harness = new WorkerHarness();
        await harness.CreateLibraryAsync();
        await harness.StartAsync();

        await harness.SendAsync(CommandType.Start);
        await harness.AllWorkCompleted.Task.WaitAsync(TimeSpan.FromSeconds(90));

        // Progress arrived while running, with the three images found on disk (notes.txt is no image).
        var running = await harness.WaitForProgressAsync(p => p.ProcessingState == ProcessingState.Active && p.TotalImagesOnDisk == 3);
        Assert.Contains(running.Services, s => s.ServiceName == "MetaDataService");
        Assert.Equal(3, harness.Scalar("SELECT COUNT(*) FROM ImageEntities"));
        Assert.Equal(0, harness.Scalar("SELECT COUNT(*) FROM ImageEntities WHERE FileName = 'notes.txt'"));
        // Metadata: EXIF items and the GPS position of photo1.
        Assert.True(harness.Scalar("SELECT COUNT(*) FROM MetaDataItems m JOIN ImageEntities i ON i.Id = m.ImageEntityId WHERE i.FileName = 'photo1.jpg' AND m.Key = 'Date/Time Original' AND m.Value = '2021:01:15 10:30:00'") == 1);
        Assert.Equal(48, harness.Scalar("SELECT CAST(Latitude AS INTEGER) FROM ImageEntities WHERE FileName = 'photo1.jpg'"));
        // Keywords became tags on their images.
        Assert.Equal(3, harness.Scalar("SELECT COUNT(*) FROM TaggedEntities"));
        Assert.Equal(2, harness.Scalar("SELECT COUNT(*) FROM Tags t JOIN TaggedEntities e ON e.TagId = t.Id JOIN ImageEntities i ON i.Id = e.EntityId WHERE i.FileName = 'photo1.jpg' AND t.Name IN ('Paris', 'Holiday')"));
        // One thumbnail file each.
        Assert.Equal(3, harness.Scalar("SELECT COUNT(DISTINCT ImageEntityId) FROM Thumbnails"));
        Assert.Equal(3, Directory.GetFiles(harness.Settings.Directory_Thumbnails, "*.jpg").Length);
        // Decoding a photo to JPEG bytes reports its own size beside the reduced one.
        var decoded = new ImageResizer(LiveGalleryLogger.Instance!).TryDecodeToJpegBytes(Path.Combine(harness.Photos, "photo1.jpg"), 64, out _);
        Assert.Equal((640, 64), (decoded.OriginalWidth, decoded.DecodedWidth));
        // No face models: the face stage records a failed result per image and identity resolution skips them.
        Assert.Equal(3, harness.Scalar("SELECT COUNT(*) FROM ImageProcessingServiceResults r JOIN ImageProcessingServices s ON s.Id = r.ServiceId WHERE s.ServiceName = 'FacialRecognitionService' AND r.Success = 0"));
        Assert.Equal(0, harness.Scalar("SELECT COUNT(*) FROM ImageProcessingServiceResults r JOIN ImageProcessingServices s ON s.Id = r.ServiceId WHERE s.ServiceName = 'FaceIdentityResolutionService'"));

        await harness.SendAsync(CommandType.Shutdown);
        Assert.Equal(0, await harness.WaitForExitAsync(30));
    }

    [Fact]
    public async Task Health_IsAnswered()
    {
        await using var harness = new WorkerHarness();
        await harness.CreateLibraryAsync();
        await harness.StartAsync();

        await harness.Client!.RequestHealthAsync();
        await WaitUntil(() => harness.Health.Count > 0);
        Assert.Equal(WorkerStatus.Healthy, harness.Health[0].Status);
        Assert.Equal("1.0.0", harness.Health[0].Version);
    }

    [Fact]
    public async Task SetPriority_TakesANameOrNumber_AndIgnoresOtherPayloads()
    {
        await using var harness = new WorkerHarness();
        await harness.CreateLibraryAsync();
        await harness.StartAsync();

        // The worker starts at Medium; a name, then a number.
        await harness.SendAsync(CommandType.SetPriority, "Low");
        await harness.WaitForProgressAsync(p => p.CurrentPriority == ProcessingPriority.Low, 20);
        await harness.SendAsync(CommandType.SetPriority, "2");
        await harness.WaitForProgressAsync(p => p.CurrentPriority == ProcessingPriority.High, 20);

        // An unknown name, and the settings screen's SetProcessingPriority, which the worker ignores.
        int before = harness.Progress.Count;
        await harness.SendAsync(CommandType.SetPriority, "Fastest");
        await harness.SendAsync(CommandType.SetProcessingPriority, "Low");
        await harness.Client!.RequestHealthAsync();
        await WaitUntil(() => harness.Health.Count > 0);
        Assert.Equal(before, harness.Progress.Count);
    }

    [Fact]
    public async Task PauseAndStop_EndTheRun_ResumeStartsItAgain()
    {
        await using var harness = new WorkerHarness();
        await harness.CreateLibraryAsync();
        await harness.StartAsync();

        await harness.SendAsync(CommandType.Start);
        await harness.WaitForProgressAsync(p => p.ProcessingState == ProcessingState.Active, 30);
        await harness.SendAsync(CommandType.Pause);
        // Pause waits for the run to end; the worker stays up.
        await harness.WaitForProgressAsync(p => p.ProcessingState == ProcessingState.Stopped && p.Services.Count > 0, 30);

        await harness.SendAsync(CommandType.Resume);
        await harness.AllWorkCompleted.Task.WaitAsync(TimeSpan.FromSeconds(90));
        await WaitUntil(() => harness.Scalar("SELECT COUNT(*) FROM Thumbnails") == 3);

        await harness.SendAsync(CommandType.Start);
        await harness.SendAsync(CommandType.Stop);
        await harness.Client!.RequestHealthAsync();
        await WaitUntil(() => harness.Health.Count > 0);
        Assert.False(harness.Worker!.HasExited);
    }

    [Fact]
    public async Task NoClientTraffic_InactivityTimeoutEndsTheWorker()
    {
        await using var harness = new WorkerHarness();
        await harness.CreateLibraryAsync();
        await harness.StartAsync();

        // Connecting arms the 30 s timer; after the client leaves nothing re-arms it.
        await harness.Client!.StopAsync();
        Assert.Equal(0, await harness.WaitForExitAsync(60));
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
            await Task.Delay(100);
        }
    }
}
