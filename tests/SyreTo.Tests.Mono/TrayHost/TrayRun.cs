// Runs the tray host as Program.Main joins it (IpcClient, TrayHostApplicationContext started on a
// UI thread's message loop) against a FakeWorker, and reads its menu as a user sees it.
using System.Collections.Concurrent;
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
    private static readonly SynchronizationContext Ui = StartUiThread();
    private readonly ManualResetEventSlim exited = new();
    private TrayHostApplicationContext? context;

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
        Ui.Send(_ =>
        {
            context = new TrayHostApplicationContext(Client);
            // Application.Run(context) ends on this event; the runs here share one message loop.
            context.ThreadExit += (_, _) => exited.Set();
            Client.Start();
        }, null);
        Worker.WaitForClient();
        WaitFor(() => Text("Worker:") == "Worker: connected");
    }

    public FakeWorker Worker { get; }

    /// <summary>
    /// One UI thread for all runs. Mono's WindowsFormsSynchronizationContext marshals every Post and
    /// Send to the one thread that first created it in the process (another test class may have),
    /// so this thread's context marshals through a control of its own instead.
    /// </summary>
    private static SynchronizationContext StartUiThread()
    {
        SynchronizationContext? ui = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            ui = new ControlContext();
            SynchronizationContext.SetSynchronizationContext(ui);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return ui!;
    }

    private sealed class ControlContext : SynchronizationContext
    {
        private readonly Control control = new();

        public ControlContext() => control.CreateControl();

        public override void Post(SendOrPostCallback d, object? state) => control.BeginInvoke(d, state);

        public override void Send(SendOrPostCallback d, object? state) => control.Invoke(d, state);

        public override SynchronizationContext CreateCopy() => this;
    }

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
        Ui.Send(_ => result = read(), null);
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

    /// <summary>Waits until the tray host ends its thread's message loop; gives the time it took.</summary>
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
        // Not awaited, as Program.Main does not dispose the client either: this cancels its loops
        // and closes the pipe; the rest of the stop ran on the message loop.
        _ = Client.StopAsync();
        if (!exited.IsSet)
        {
            Ui.Send(_ => context!.ExitThread(), null);
        }

        Worker.Dispose();
    }

    private sealed class ConcurrentLog
    {
        private readonly ConcurrentQueue<string> lines = new();

        public IEnumerable<string> Lines => lines.ToArray();

        public void Add(string line) => lines.Enqueue(line);
    }
}
