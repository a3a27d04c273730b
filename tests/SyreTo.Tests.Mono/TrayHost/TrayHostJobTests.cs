/*
 * Each test starts the tray host against a FakeWorker, drives it with worker packets and menu
 * clicks, and checks menu texts, the commands the worker receives, and when the tray exits. All
 * but the first run the tray in process through TrayRun on a private pipe; the first starts the
 * built executable under mono on the fixed SyreTo.Worker pipe.
 */
using System.Diagnostics;
using SyreTo.Core.Ipc;
using SyreTo.Core.Models;
using Xunit;
using ServiceOrchestrator = SyreTo.Core.Services.Ingestion.ServiceOrchestrator;

namespace SyreTo.Tests.Mono.TrayHost;

/// <summary>One test per menu job, each against a fake worker on its own pipe.</summary>
[Collection("TrayHost")]
public class TrayHostJobTests
{
    [Fact]
    public void Start_connects_to_the_SyreTo_Worker_pipe_and_runs_the_tray_until_processing_ends()
    {
        using var worker = new FakeWorker("SyreTo.Worker");
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyreTo.TrayHost.exe");
        // Here the tray host runs under mono as its own process, so its ending is checked through
        // the process's exit code.
        using var tray = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false })!;
        try
        {
            worker.WaitForClient();
            // A running snapshot then an idle one: processing that was active and then ended is
            // what the tray exits on.
            worker.Send(PacketType.ProgressUpdate, TrayRun.Running());
            worker.Send(PacketType.ProgressUpdate, TrayRun.Idle());

            Assert.True(tray.WaitForExit(15000), "the tray host did not exit after processing ended");
            Assert.Equal(0, tray.ExitCode);
        }
        finally
        {
            if (!tray.HasExited)
            {
                tray.Kill();
            }
        }
    }

    [Fact]
    public void Menu_shows_connection_state_totals_and_throughput_from_snapshots()
    {
        using var tray = new TrayRun();

        tray.Snapshot(TrayRun.Running(processed: 250, total: 1000));

        TrayRun.WaitFor(() => tray.Text("Processing:") == "Processing: " + ServiceOrchestrator.ProcessingState.Running);
        Assert.Equal("Worker: connected", tray.Text("Worker:"));
        // 250 of 1,000 gives 25.0%; the invariant culture set by TrayRun supplies the comma
        // grouping.
        Assert.Equal("Images: 250 / 1,000 (25.0%)", tray.Text("Images:"));
        // The 3.46 throughput from TrayRun.Running is expected rounded to one decimal as 3.5, and
        // 1200 queued items shown as 1,200.
        Assert.Equal("Throughput: 3.5 img/s · Queued: 1,200", tray.Text("Throughput:"));

        tray.Worker.DropClient();
        // Noticing the drop rests on the client's heartbeat, so this wait allows 15 s instead of
        // the default 10.
        TrayRun.WaitFor(() => tray.Text("Worker:") == "Worker: disconnected", 15000);
        Assert.Equal("Processing: Worker disconnected", tray.Text("Processing:"));
        Assert.Equal("Images: 250 / 1,000 (25.0%)", tray.Text("Images:"));
    }

    [Fact]
    public void Pause_then_Resume_send_their_commands_and_the_item_follows_the_snapshot()
    {
        using var tray = new TrayRun();
        tray.Snapshot(TrayRun.Running());
        TrayRun.WaitFor(() => tray.OnUi(() => tray.Item("Pause")!.Enabled));

        tray.Click("Pause");
        Assert.Equal(CommandType.Pause, tray.Worker.NextCommand().Type);

        var paused = TrayRun.Running();
        paused.ProcessingState = ServiceOrchestrator.ProcessingState.Paused;
        paused.IsPaused = true;
        tray.Snapshot(paused);
        // The paused snapshot is expected to put a Resume item on the menu, which is then clicked.
        TrayRun.WaitFor(() => tray.OnUi(() => tray.Item("Resume") != null));

        tray.Click("Resume");
        Assert.Equal(CommandType.Resume, tray.Worker.NextCommand().Type);
    }

    [Fact]
    public void Priority_items_send_SetPriority_with_the_name_and_the_snapshot_checks_one()
    {
        using var tray = new TrayRun();

        foreach (var priority in new[] { "Low", "Medium", "High" })
        {
            tray.Click(priority);
            // Each click is expected to send SetPriority with the item's label as payload, in
            // click order.
            Assert.Equal((CommandType.SetPriority, priority), tray.Worker.NextCommand());
        }

        var snapshot = TrayRun.Running();
        snapshot.CurrentPriority = ProcessingPriority.High;
        tray.Snapshot(snapshot);
        TrayRun.WaitFor(() => tray.OnUi(() => tray.Item("High")!.Checked));
        Assert.False(tray.OnUi(() => tray.Item("Low")!.Checked || tray.Item("Medium")!.Checked));
    }

    [Fact]
    public void Stop_Processing_sends_Stop_and_the_tray_stays()
    {
        using var tray = new TrayRun();

        tray.Click("Stop Processing");

        Assert.Equal(CommandType.Stop, tray.Worker.NextCommand().Type);
        // Half a second gives any exit set off by Stop time to show before checking that the tray
        // stays.
        Thread.Sleep(500);
        Assert.False(tray.HasExited);
    }

    [Fact]
    public void Stop_Processing_and_Exit_sends_Shutdown_and_exits_when_the_worker_goes()
    {
        using var tray = new TrayRun();
        tray.Snapshot(TrayRun.Running());

        tray.Click("Stop Processing && Exit");

        Assert.Equal(CommandType.Shutdown, tray.Worker.NextCommand().Type);
        TrayRun.WaitFor(() => tray.OnUi(() => tray.Item("Shutting down — waiting for worker to finish…")!.Available));
        tray.Worker.DropClient();

        // IpcClient raises Disconnected once its heartbeat's 10 s wait has ended; the fallback is 60 s.
        Assert.True(tray.WaitForExit(20000) < TimeSpan.FromSeconds(15), "exit waited for the fallback");
    }

    [Fact]
    public void Tray_exits_about_five_seconds_after_processing_stops()
    {
        using var tray = new TrayRun();
        tray.Snapshot(TrayRun.Running());
        TrayRun.WaitFor(() => tray.Text("Processing:") == "Processing: " + ServiceOrchestrator.ProcessingState.Running);

        tray.Snapshot(TrayRun.Idle());

        // The time runs from the idle snapshot to the exit; a window of 4 to 8 s allows for the
        // five-second delay plus packet and polling lag.
        var waited = tray.WaitForExit(15000);
        Assert.InRange(waited.TotalSeconds, 4.0, 8.0);
    }

    [Fact]
    public void Show_Main_Window_without_the_main_program_logs_it_and_the_tray_stays()
    {
        using var tray = new TrayRun();

        tray.Click("Show Main Window");

        // The log is static and shared by all TrayRun instances, so this matches on the message
        // text.
        TrayRun.WaitFor(() => TrayRun.LogLines.Any(l => l.Contains("could not find main app executable")));
        Assert.False(tray.HasExited);
        Assert.Equal("Worker: connected", tray.Text("Worker:"));
    }
}
