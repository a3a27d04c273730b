// Runs the tray host as Program.Main joins it (IpcClient, TrayHostApplicationContext,
// Application.Run) on its own UI thread, against a FakeWorker, and reads its menu as a user sees it.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using SyreTo.Core.Ipc;
using SyreTo.Core.Logging;
using SyreTo.TrayHost;
using System.Windows.Forms;
using ServiceOrchestrator = SyreTo.Core.Services.Ingestion.ServiceOrchestrator;
using Xunit;

namespace SyreTo.Tests.Mono.TrayHost;

internal sealed class TrayRun : IDisposable
{
    private static readonly ConcurrentLog Log = new();
    private readonly ManualResetEventSlim exited = new();
    private readonly ManualResetEventSlim ready = new();
    private TrayHostApplicationContext? context;
    private SynchronizationContext? ui;

    static TrayRun()
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        LiveGalleryLogger.Initialize(new LiveGalleryLoggerConfiguration
        {
            LogDirectory = Path.Combine(Path.GetTempPath(), "SyreTo.Tests.Mono", "Logs"),
            SessionTimestamp = "tests"
        });
        LiveGalleryLogger.LogAppended += Log.Add;
    }

    public TrayRun()
    {
        var pipeName = "SyreTo.Test." + Guid.NewGuid().ToString("N");
        Worker = new FakeWorker(pipeName);
        Client = new IpcClient(pipeName, LiveGalleryLogger.Instance!);
        var thread = new Thread(() =>
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            context = new TrayHostApplicationContext(Client);
            ui = SynchronizationContext.Current;
            Client.Start();
            ready.Set();
            Application.Run(context);
            exited.Set();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        Assert.True(ready.Wait(15000), "the tray host did not start");
        Worker.WaitForClient();
        WaitFor(() => Text("Worker:") == "Worker: connected");
    }

    public FakeWorker Worker { get; }

    public IpcClient Client { get; }

    public bool HasExited => exited.IsSet;

    public static IEnumerable<string> LogLines => Log.Lines;

    public void Snapshot(ProgressSnapshotDto snapshot) => Worker.Send(PacketType.ProgressUpdate, snapshot);

    public static ProgressSnapshotDto Running(int processed = 250, int total = 1000) => new()
    {
        ProcessingState = ServiceOrchestrator.ProcessingState.Running,
        IsRunning = true,
        TotalImagesProcessedThisSession = processed,
        TotalImagesOnDisk = total,
        OverallThroughputImagesPerSecond = 3.46,
        QueuedItems = 1200,
        CurrentPriority = SyreTo.Core.Models.ProcessingPriority.Medium
    };

    public static ProgressSnapshotDto Idle() => new() { ProcessingState = ServiceOrchestrator.ProcessingState.Idle };

    /// <summary>The text of the menu line that starts with "Name:", read on the UI thread.</summary>
    public string Text(string prefix) => OnUi(() => Item(prefix)!.Text);

    /// <summary>The menu item labelled exactly so, or the status line that starts with "Name:".</summary>
    public ToolStripMenuItem? Item(string label)
    {
        var menu = ((NotifyIcon)Field("notifyIcon")).ContextMenuStrip;
        var items = menu.Items.OfType<ToolStripMenuItem>().ToList();
        items.AddRange(items.SelectMany(i => i.DropDownItems.OfType<ToolStripMenuItem>()).ToList());
        return items.FirstOrDefault(i => i.Text == label || (label.EndsWith(":") && i.Text.StartsWith(label, StringComparison.Ordinal)));
    }

    public string Tooltip => OnUi(() => ((NotifyIcon)Field("notifyIcon")).Text);

    public void Click(string label) => OnUi(() =>
    {
        Item(label)!.PerformClick();
        return 0;
    });

    public T OnUi<T>(Func<T> read)
    {
        T result = default!;
        ui!.Send(_ => result = read(), null);
        return result;
    }

    public static void WaitFor(Func<bool> condition, int timeoutMs = 10000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < timeoutMs, "condition not met in time");
            Thread.Sleep(50);
        }
    }

    /// <summary>Waits until the tray host's Application.Run returns; gives the time it took.</summary>
    public TimeSpan WaitForExit(int timeoutMs)
    {
        var watch = Stopwatch.StartNew();
        Assert.True(exited.Wait(timeoutMs), "the tray host did not exit");
        return watch.Elapsed;
    }

    private object Field(string name) =>
        typeof(TrayHostApplicationContext).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(context);

    public void Dispose()
    {
        if (!exited.IsSet)
        {
            ui!.Post(_ => context!.ExitThread(), null);
            exited.Wait(5000);
        }

        // As in Program.Main, the client is not disposed: its loops ran on the ended message loop.
        Worker.Dispose();
    }

    private sealed class ConcurrentLog
    {
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> lines = new();

        public IEnumerable<string> Lines => lines.ToArray();

        public void Add(string line) => lines.Enqueue(line);
    }
}
