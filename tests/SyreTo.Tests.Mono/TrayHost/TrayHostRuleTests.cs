/*
 * Each test feeds a TrayRun snapshots, packets or connection changes and checks how they become
 * menu texts and the tooltip, or whether and when the tray exits. The exit rule pinned down here
 * follows only an end of processing that was seen running, comes about five seconds later, and is
 * called off when processing resumes.
 */
using SyreTo.Core.Ipc;
using Xunit;
using ServiceOrchestrator = SyreTo.Core.Services.Ingestion.ServiceOrchestrator;

namespace SyreTo.Tests.Mono.TrayHost;

/// <summary>The rules under the menu jobs: how a snapshot becomes texts, and when the tray exits.</summary>
[Collection("TrayHost")]
public class TrayHostRuleTests
{
    [Fact]
    public void Snapshot_with_no_images_on_disk_shows_zero_percent()
    {
        using var tray = new TrayRun();

        // A total of zero is expected to show 0.0% rather than dividing by it, with the processed
        // count still shown.
        tray.Snapshot(TrayRun.Running(processed: 5, total: 0));

        TrayRun.WaitFor(() => tray.Text("Images:") == "Images: 5 / 0 (0.0%)");
    }

    [Fact]
    public void Tooltip_summarises_active_processing_and_hides_the_counts_otherwise()
    {
        using var tray = new TrayRun();

        tray.Snapshot(TrayRun.Running(processed: 250, total: 1000));
        // The tooltip rounds to a whole percent, 250 of 1,000 giving 25%, where the menu shows
        // 25.0%.
        TrayRun.WaitFor(() => tray.Tooltip == "Processing 250/1,000 (25%)\nPriority: Medium");

        var stopped = TrayRun.Running();
        stopped.ProcessingState = ServiceOrchestrator.ProcessingState.Stopped;
        tray.Snapshot(stopped);
        TrayRun.WaitFor(() => tray.Tooltip == "Not Processing");
    }

    [Fact]
    public void Pause_is_disabled_while_the_worker_is_idle()
    {
        using var tray = new TrayRun();
        tray.Snapshot(TrayRun.Running());
        TrayRun.WaitFor(() => tray.OnUi(() => tray.Item("Pause")!.Enabled));

        tray.Snapshot(TrayRun.Idle());

        TrayRun.WaitFor(() => tray.OnUi(() => !tray.Item("Pause")!.Enabled));
    }

    [Fact]
    public void Error_packet_reports_on_the_throughput_line_and_keeps_state_and_totals()
    {
        using var tray = new TrayRun();
        tray.Snapshot(TrayRun.Running(processed: 250, total: 1000));
        TrayRun.WaitFor(() => tray.Text("Processing:") == "Processing: " + ServiceOrchestrator.ProcessingState.Running);

        // An error packet carries a plain string payload, serialized as a JSON string.
        tray.Worker.Send(PacketType.Error, "ORPHAN_WARNING|running");

        TrayRun.WaitFor(() => tray.Text("Throughput:") == "Throughput: error reported");
        Assert.Equal("Processing: " + ServiceOrchestrator.ProcessingState.Running, tray.Text("Processing:"));
        Assert.Equal("Images: 250 / 1,000 (25.0%)", tray.Text("Images:"));
    }

    [Fact]
    public void Command_without_a_connection_is_logged_and_the_tray_stays()
    {
        using var tray = new TrayRun();
        // Disposing closes the listener and deletes the socket file, so the tray cannot reconnect.
        tray.Worker.Dispose();
        TrayRun.WaitFor(() => tray.Text("Worker:") == "Worker: disconnected", 15000);

        tray.Click("Pause");

        TrayRun.WaitFor(() => TrayRun.LogLines.Any(l => l.Contains("failed to send command Pause")));
        Assert.False(tray.HasExited);
    }

    [Fact]
    public void Idle_without_active_processing_first_does_not_exit()
    {
        using var tray = new TrayRun();

        tray.Snapshot(TrayRun.Idle());

        // Six and a half seconds is past the five-second exit delay, so a pending exit would
        // already have happened.
        Thread.Sleep(6500);
        Assert.False(tray.HasExited);
    }

    [Fact]
    public void Processing_again_within_five_seconds_cancels_the_exit()
    {
        using var tray = new TrayRun();
        tray.Snapshot(TrayRun.Running());
        // Timeline: idle at about 0 s, running again at 2 s, checked at 7 s, two seconds past when
        // the first exit would have fired.
        tray.Snapshot(TrayRun.Idle());

        Thread.Sleep(2000);
        tray.Snapshot(TrayRun.Running());

        Thread.Sleep(5000);
        Assert.False(tray.HasExited);
    }

    [Fact]
    public void Worker_gone_after_processing_exits_after_five_seconds_but_before_processing_it_reconnects()
    {
        using var quiet = new TrayRun();
        // Dropping before any processing is expected to make the tray reconnect rather than exit;
        // WaitForClient takes the new connection.
        quiet.Worker.DropClient();
        quiet.Worker.WaitForClient();
        TrayRun.WaitFor(() => quiet.Text("Worker:") == "Worker: connected");
        Assert.False(quiet.HasExited);

        using var tray = new TrayRun();
        tray.Snapshot(TrayRun.Running());
        TrayRun.WaitFor(() => tray.Text("Processing:") == "Processing: " + ServiceOrchestrator.ProcessingState.Running);

        tray.Worker.Dispose();
        TrayRun.WaitFor(() => tray.Text("Worker:") == "Worker: disconnected", 15000);

        // Once processing has been seen, losing the worker for good counts like processing ending.
        Assert.InRange(tray.WaitForExit(15000).TotalSeconds, 4.0, 8.0);
    }
}
