/*
 * Builds a throwaway library under a unique temp folder and runs the worker against it as a
 * separate process. The constructor sets the gallery root and initialises the shared logger.
 * CreateLibraryAsync writes three JPEGs, a text file, a settings.json under Root/home and the
 * database, and registers the photos folder plus a folder never created. StartAsync launches the
 * worker with HOME pointed at Root/home, and ConnectAsync collects progress, health and error
 * messages into lists locked on themselves. WaitForProgressAsync polls those lists, Scalar reads
 * the worker's database directly, and DisposeAsync stops the client, kills a running worker and
 * deletes Root.
 */
using Xunit;
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using SyreTo.Core;
using SyreTo.Core.Configuration;
using SyreTo.Core.DataBase;
using SyreTo.Core.Ipc;
using SyreTo.Core.Logging;

namespace SyreTo.Tests.Worker;

/// <summary>
/// A library set up as the front end leaves it (settings file, database, media folders added with
/// AddMediaSourceDirectoryAsync), JPEGs made at test time, and the worker started as its own
/// process with HOME pointing at the library, plus an IpcClient connected to its pipe.
/// </summary>
internal sealed class WorkerHarness : IAsyncDisposable
{
    /// <summary>
    /// The "N" Guid gives each harness its own root, so separate runs never share files.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "syreto-worker-" + Guid.NewGuid().ToString("N"));
    public string Photos => Path.Combine(Root, "photos");
    public LiveGallerySettings Settings { get; }
    public Process? Worker { get; private set; }
    public IpcClient? Client { get; private set; }
    /// <summary>
    /// Progress, Errors and Health are filled from IPC event handlers; readers must lock the list,
    /// as WaitForProgressAsync does.
    /// </summary>
    public List<ProgressSnapshotDto> Progress { get; } = [];
    public List<string> Errors { get; } = [];
    public List<HealthDto> Health { get; } = [];
    /// <summary>
    /// Set when the error channel delivers ALL_WORK_COMPLETED; asynchronous continuations keep the
    /// awaiting test from running on the client's event thread.
    /// </summary>
    public TaskCompletionSource AllWorkCompleted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public WorkerHarness()
    {
        Settings = new LiveGallerySettings { Directory_LiveGalleryRoot = Path.Combine(Root, "gallery") };
        // LiveGalleryLogger.Instance, used below for the database and client, depends on this
        // call.
        LiveGalleryLogger.Initialize(new LiveGalleryLoggerConfiguration { LogDirectory = Settings.Directory_Logs, SessionTimestamp = "test" });
    }

    /// <summary>Photo 1: date, GPS and keywords "Paris;Holiday"; photo 2: date and keyword "Family"; photo 3: none.</summary>
    public async Task CreateLibraryAsync()
    {
        Directory.CreateDirectory(Photos);
        WriteJpeg("photo1.jpg", "2021:01:15 10:30:00", (48.8584, 2.2945), "Paris;Holiday");
        WriteJpeg("photo2.jpg", "2022:07:04 18:00:00", null, "Family");
        WriteJpeg("photo3.jpg", null, null, null);
        File.WriteAllText(Path.Combine(Photos, "notes.txt"), "not an image");

        // StartAsync sets HOME to Root/home and removes XDG_DATA_HOME, so this settings file sits
        // in the worker's HOME at .local/share/SyreTo.
        string settingsDirectory = Path.Combine(Root, "home", ".local", "share", "SyreTo");
        Directory.CreateDirectory(settingsDirectory);
        // Serialize quotes and escapes the path, including any backslashes, so the raw string
        // stays valid JSON.
        File.WriteAllText(Path.Combine(settingsDirectory, "settings.json"),
            $$"""{ "Directory_LiveGalleryRoot": {{System.Text.Json.JsonSerializer.Serialize(Settings.Directory_LiveGalleryRoot)}} }""");

        var db = new DatabaseService(new SyreTo_DbContextFactory(Settings), Settings, LiveGalleryLogger.Instance!);
        await db.InitialiseDatabaseAsync();
        await db.AddMediaSourceDirectoryAsync(Photos);
        // This folder is never created, so the library also holds a source that is missing on
        // disk.
        await db.AddMediaSourceDirectoryAsync(Path.Combine(Root, "unplugged-drive"));
    }

    private void WriteJpeg(string name, string? taken, (double Lat, double Lon)? gps, string? keywords)
    {
        // The red channel comes from the name length; every name here has 10 characters, giving
        // 200 for all three images.
        using var image = new Image<Rgb24>(640, 480, new Rgb24((byte)(name.Length * 20), 90, 160));
        var exif = new ExifProfile();
        if (taken != null)
            exif.SetValue(ExifTag.DateTimeOriginal, taken);
        if (gps is { } position)
        {
            exif.SetValue(ExifTag.GPSLatitudeRef, "N");
            exif.SetValue(ExifTag.GPSLatitude, Dms(position.Lat));
            exif.SetValue(ExifTag.GPSLongitudeRef, "E");
            exif.SetValue(ExifTag.GPSLongitude, Dms(position.Lon));
        }
        if (keywords != null)
            exif.SetValue(ExifTag.XPKeywords, keywords);
        image.Metadata.ExifProfile = exif;
        image.SaveAsJpeg(Path.Combine(Photos, name));

        // Splits decimal degrees into degree, minute and second rationals, with seconds in
        // hundredths: 48.8584 gives 48, 51 and 3024/100 (0.504 minutes × 6000), and 2.2945 gives
        // 2, 17 and 4020/100.
        static Rational[] Dms(double value)
        {
            int degrees = (int)value;
            double minutes = (value - degrees) * 60;
            return [new Rational((uint)degrees, 1), new Rational((uint)minutes, 1), new Rational((uint)Math.Round((minutes - (int)minutes) * 6000), 100)];
        }
    }

    /// <summary>Starts the worker and waits for WORKER_READY, then connects a client.</summary>
    public async Task StartAsync(bool connect = true)
    {
        // Runs the worker DLL from the test output folder through the dotnet host; stdout is
        // redirected so the ready line can be read.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "SyreTo.Worker.dll"))
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        start.Environment["HOME"] = Path.Combine(Root, "home");
        start.Environment.Remove("XDG_DATA_HOME");
        Worker = Process.Start(start)!;
        // The first stdout line must be WORKER_READY within 60 s; otherwise WaitAsync throws
        // TimeoutException.
        var ready = await Worker.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal("WORKER_READY", ready);
        // Passing connect = false lets a test start the worker without attaching a client.
        if (connect)
            await ConnectAsync();
    }

    public async Task ConnectAsync()
    {
        Client = new IpcClient("SyreTo.Worker", LiveGalleryLogger.Instance!);
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // All handlers are attached before Start, so any event raised after the client starts
        // reaches them.
        Client.Connected += (_, _) => connected.TrySetResult();
        Client.ProgressUpdateReceived += (_, p) => { lock (Progress) Progress.Add(p); };
        Client.HealthReceived += (_, h) => { lock (Health) Health.Add(h); };
        Client.ErrorReceived += (_, e) =>
        {
            lock (Errors) Errors.Add(e);
            // Completion of all work arrives as this literal string on the error channel.
            if (e == "ALL_WORK_COMPLETED") AllWorkCompleted.TrySetResult();
        };
        Client.Start();
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    public Task SendAsync(CommandType type, string? payload = null)
        => Client!.SendCommandAsync(new CommandDto { Type = type, Payload = payload });

    /// <summary>Waits until a received progress snapshot matches.</summary>
    public async Task<ProgressSnapshotDto> WaitForProgressAsync(Func<ProgressSnapshotDto, bool> match, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            lock (Progress)
            {
                // LastOrDefault returns the newest matching snapshot.
                var hit = Progress.LastOrDefault(match);
                if (hit != null) return hit;
            }
            // Polls every 100 ms until the deadline, then the TimeoutException below ends the
            // wait.
            await Task.Delay(100);
        }
        throw new TimeoutException("No matching progress snapshot.");
    }

    public async Task<int> WaitForExitAsync(int seconds)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        // If the worker is still running when the timeout fires, the token cancels and the wait
        // throws.
        await Worker!.WaitForExitAsync(timeout.Token);
        return Worker.ExitCode;
    }

    public long Scalar(string sql)
    {
        // Pooling=False releases the database file when the connection is disposed, so
        // DisposeAsync can delete Root.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(Settings.Directory_Data, "SyreTo.db")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // A null scalar result counts as 0.
        return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
    }

    public async ValueTask DisposeAsync()
    {
        if (Client != null) await Client.StopAsync();
        if (Worker is { HasExited: false })
        {
            Worker.Kill();
            await Worker.WaitForExitAsync();
        }
        // Clears pooled SQLite connections, such as those left by the DatabaseService, so the
        // database file can be deleted.
        SqliteConnection.ClearAllPools();
        // An IOException from files still locked is ignored so that cleanup never fails a test.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
