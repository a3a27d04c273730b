/*
 * Runs a named-pipe server that lets up to four local clients control an ingestion orchestrator
 * and receive its progress. A listen loop accepts one pipe instance at a time. Each connected
 * stream is registered under a fresh Guid in a shared dictionary and handed to a per-client read
 * loop that handles Command and Health packets. Orchestrator events become broadcasts: progress
 * snapshots, coalesced thumbnail ID batches and a completion marker, all written under one write
 * lock. A 30-second inactivity timer, pushed back by client traffic and progress events, raises
 * ShutdownRequested when it fires; StopAsync tears down pipes and the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator;

namespace SyreTo.Core.Ipc;

public class IpcServer
{
    private readonly string pipeName;
    private readonly IServiceOrchestrator orchestrator;
    private readonly ILiveGalleryLogger _logger;
    /// <summary>
    /// The inactivity source is cancelled once this span passes without a CancelAfter reset. A
    /// cancelled source stays cancelled, which is why each reset first checks
    /// IsCancellationRequested.
    /// </summary>
    private readonly TimeSpan inactivityTimeout = TimeSpan.FromSeconds(30);
    private readonly CancellationTokenSource inactivityCts;

    // Track multiple concurrent client connections
    private NamedPipeServerStream? acceptPipeServer;
    /// <summary>
    /// Live client streams keyed by a per-connection Guid. Every read or change locks the
    /// dictionary itself, and senders copy the values first so no pipe I/O happens while the lock
    /// is held.
    /// </summary>
    private readonly Dictionary<Guid, NamedPipeServerStream> connectedClients = new();
    /// <summary>
    /// Passed as the pipe's maximum server-instance count, so creating an instance beyond it can
    /// fail with the busy error handled in the listen loop.
    /// </summary>
    private const int MaxClientConnections = 4;
    private Task? listenerTask;
    private CancellationTokenSource? _listenerCts;
    private bool isRunning;
    private DateTime startTime;
    /// <summary>
    /// Serializes every outbound write across all clients and senders (broadcasts, thumbnail
    /// batches, health replies) so two packets never interleave on a stream.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Set by compare-exchange when a thumbnail flush is scheduled and cleared when that flush
    /// finishes, so at most one delayed flush exists at a time.
    /// </summary>
    private int _thumbnailFlushScheduled; // 0 = idle, 1 = a flush task is in-flight
    private readonly SemaphoreSlim _thumbnailCoalesceLock = new(1, 1);
    /// <summary>
    /// Thumbnail image IDs accumulated between flushes. It is guarded by _thumbnailCoalesceLock
    /// rather than a lock statement because the flush takes that lock with WaitAsync.
    /// </summary>
    private readonly List<int> _pendingThumbnailIds = new();
    /// <summary>
    /// Broadcasts an error string to all currently connected pipe clients.
    /// Fire-and-forget safe; individual disconnected clients are silently skipped.
    /// </summary>
    public async Task BroadcastErrorAsync(string message, CancellationToken cancellationToken = default)
    {
        // Empty or whitespace messages are dropped before any client is touched.
        if (string.IsNullOrWhiteSpace(message)) return;

        List<NamedPipeServerStream> clients;
        lock (connectedClients)
        {
            clients = new List<NamedPipeServerStream>(connectedClients.Values);
        }

        if (clients.Count == 0) return;

        // Taken only after the client snapshot, so the dictionary lock and the write lock are
        // never held together.
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            foreach (var client in clients)
            {
                // A client that has dropped is skipped, and an IOException while writing skips
                // only that client. Other exceptions, such as cancellation, leave the loop and
                // reach the caller after the lock is released.
                if (!client.IsConnected) continue;
                try
                {
                    await IpcSerializer.WritePacketAsync(client, PacketType.Error, message, cancellationToken);
                }
                catch (System.IO.IOException)
                {
                    // Client disconnected mid-send; ignore.
                }
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Takes the dictionary lock on each read, so the value is a point-in-time count.
    /// </summary>
    public int ConnectedClientCount => GetConnectedClientCount();

    /// <summary>
    /// Raised when the inactivity timer fires, which includes StopAsync cancelling it.
    /// </summary>
    public event EventHandler? ShutdownRequested;
    /// <summary>
    /// Raised by a Shutdown command after the orchestrator run is cancelled.
    /// </summary>
    public event EventHandler? ForceShutdownRequested;
    /// <summary>
    /// Raised after a client's read loop ends, but only while the server is still running.
    /// </summary>
    public event EventHandler? ClientDisconnected;

    CancellationTokenSource? _orchestratorCts;
    Task? _orchestratorTask;

    public IpcServer(string pipeName, IServiceOrchestrator orchestrator, ILiveGalleryLogger logger)
    {
        this.pipeName = pipeName;
        this.orchestrator = orchestrator;
        this._logger = logger;
        inactivityCts = new CancellationTokenSource();
        startTime = DateTime.UtcNow;

        // Runs when the inactivity source is cancelled, whether by CancelAfter expiring or by
        // StopAsync. Handler exceptions are swallowed so they cannot escape from Cancel.
        inactivityCts.Token.Register(() =>
        {
            try { ShutdownRequested?.Invoke(this, EventArgs.Empty); } catch { }
        });

        // Every progress event counts as activity and pushes the inactivity deadline 30 seconds
        // out before broadcasting. The raiser cannot await this async handler, so failures are
        // logged here.
        orchestrator.ProgressUpdated += async (s, e) =>
        {
            try
            {
                if (!inactivityCts.IsCancellationRequested)
                {
                    inactivityCts.CancelAfter(inactivityTimeout);
                }
                await SendProgressUpdateAsync(e.Snapshot);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[IpcServer] Failed to send progress update");
            }
        };

        // Coalesces thumbnail notifications: IDs are appended under the coalesce lock, and only
        // the first event while no flush is pending schedules one. Example: batches of 3 and 5 IDs
        // arriving 50 ms apart yield a single ThumbnailBatch packet of 8 IDs about 200 ms after
        // the first.
        orchestrator.ThumbnailBatchCompleted += (s, e) =>
        {
            try
            {
                if (e.ImageIds.Count == 0)
                {
                    return;
                }

                // A synchronous Wait, because this handler is not async; the lock is held only for
                // the AddRange.
                _thumbnailCoalesceLock.Wait();
                try
                {
                    _pendingThumbnailIds.AddRange(e.ImageIds);
                }
                finally
                {
                    _thumbnailCoalesceLock.Release();
                }

                // Only the caller that swaps 0 to 1 starts the flush task; later callers just
                // leave their IDs in the pending list.
                if (Interlocked.CompareExchange(ref _thumbnailFlushScheduled, 1, 0) == 0)
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // This delay is the coalescing window during which further batches
                            // join the pending list.
                            await Task.Delay(200).ConfigureAwait(false);
                            await FlushThumbnailBatchAsync().ConfigureAwait(false);
                        }
                        finally
                        {
                            // Cleared in finally so a failed flush still lets the next event
                            // schedule a new one.
                            Volatile.Write(ref _thumbnailFlushScheduled, 0);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[IpcServer] Failed to enqueue thumbnail batch");
            }
        };

        orchestrator.AllWorkCompleted += (s, e) =>
        {
            _logger.LogInformation("[IpcServer] AllWorkCompleted received — broadcasting ALL_WORK_COMPLETED to clients.");
            // Completion is signalled to clients as an Error packet whose text is
            // ALL_WORK_COMPLETED; the send is not awaited.
            _ = BroadcastErrorAsync("ALL_WORK_COMPLETED");
        };
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second call while running is a no-op.
        if (isRunning) return Task.CompletedTask;

        isRunning = true;
        // Linked so that either the caller's token or StopAsync cancels the listen loop. The loop
        // task is stored rather than awaited, and StopAsync waits on it.
        _listenerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        listenerTask = ListenLoopAsync(_listenerCts.Token);

        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        isRunning = false;
        // Cancelling the inactivity source also raises ShutdownRequested through the callback
        // registered in the constructor.
        inactivityCts.Cancel();
        _listenerCts?.Cancel();

        // Dispose pending accept pipe
        if (acceptPipeServer is not null)
        {
            // Disposing the waiting pipe unblocks WaitForConnectionAsync if the token has not
            // already done so.
            try { await acceptPipeServer.DisposeAsync(); } catch { }
            acceptPipeServer = null;
        }

        // Dispose all connected client pipes
        List<NamedPipeServerStream> clientsToClose;
        lock (connectedClients)
        {
            // Clearing the dictionary here makes each read loop's Remove return false, so that
            // loop's finally skips its own dispose and log for these streams.
            clientsToClose = new List<NamedPipeServerStream>(connectedClients.Values);
            connectedClients.Clear();
        }

        foreach (var client in clientsToClose)
        {
            try { await client.DisposeAsync(); } catch { }
        }

        if (listenerTask is not null)
        {
            // Waits at most 3 seconds for the listener to exit; a listener still running after
            // that is no longer awaited.
            try { await Task.WhenAny(listenerTask, Task.Delay(TimeSpan.FromSeconds(3))); }
            catch { }
        }

        _listenerCts?.Dispose();
        _listenerCts = null;
    }

    private async Task ListenLoopAsync(CancellationToken token)
    {
        // Each iteration creates one server instance, waits for one client, hands it off and loops
        // to offer a fresh instance, so several clients can be connected at once.
        while (isRunning && !token.IsCancellationRequested)
        {
            try
            {
                // Create a new pipe instance for each connection
                // Message mode exists only on Windows; packets carry their own length, so byte
                // mode elsewhere reads them the same way.
                acceptPipeServer = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.InOut,
                    MaxClientConnections,
                    OperatingSystem.IsWindows() ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                _logger.LogInformation($"IPC Server listening on {pipeName}");

                try
                {
                    // Returns once a client connects. Cancellation breaks the loop, and StopAsync
                    // disposes the unconnected pipe.
                    await acceptPipeServer.WaitForConnectionAsync(token);
                }
                catch (OperationCanceledException)
                {
                    // Cleanup handled in StopAsync
                    break;
                }

                // Connected! Transfer ownership to the client handler
                var connectedStream = acceptPipeServer;
                // Nulled so StopAsync does not dispose a stream that now belongs to the client
                // dictionary and its read loop.
                acceptPipeServer = null;

                var clientId = Guid.NewGuid();
                lock (connectedClients)
                {
                    connectedClients[clientId] = connectedStream;
                }

                _logger.LogInformation($"Client connected. Active IPC clients: {GetConnectedClientCount()}");

                // Reset timeout now that we have a client
                inactivityCts.CancelAfter(inactivityTimeout);

                try
                {
                    // The new client gets the current state immediately. SendProgressUpdateAsync
                    // broadcasts, so existing clients also receive this snapshot.
                    var snapshot = orchestrator.CreateProgressSnapshot();
                    await SendProgressUpdateAsync(snapshot);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"[IpcServer] Failed to send initial state on connect: {ex.Message}");
                }

                // Start handling the connection in fire-and-forget mode
                _ = Task.Run(() => ProcessConnectionAsync(clientId, connectedStream, token), token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException ex) when (ex.Message.Contains("All pipe instances are busy") || ex.HResult == -2147024665)
            {
                // Reached when the pipe name is at its instance limit, matched by the message text
                // or the HResult in the filter. The loop connects as a client to the same name,
                // sends a Stop command and waits 3 seconds before retrying; on failure it waits 1
                // second instead.
                _logger.LogWarning("IPC Pipe is busy. Attempting to signal zombie instance to shutdown...");
                try
                {
                    // If we are busy, likely a zombie instance is holding the pipe.
                    // Try to connect and send it a stop command.
                    using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    // Gives up after 2000 ms if no instance accepts the connection.
                    await client.ConnectAsync(2000, token); // Quick timeout
                    var cmd = new CommandDto { Type = CommandType.Stop };
                    await IpcSerializer.WritePacketAsync(client, PacketType.Command, cmd, token);
                    
                    await Task.Delay(3000, token);
                }
                catch (Exception signalEx)
                {
                    _logger.LogWarning($"Failed to signal zombie instance: {signalEx.Message}");
                    await Task.Delay(1000, token);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in IPC listener loop");
                // Other errors back off for a second before a new pipe instance is tried.
                await Task.Delay(1000, token);
            }
        }
    }

    private async Task ProcessConnectionAsync(Guid clientId, NamedPipeServerStream stream, CancellationToken token)
    {
        try
        {
            try
            {
                // Reads packets until the client disconnects or the listener token is cancelled.
                // Every packet, of any type, resets the inactivity deadline.
                while (stream.IsConnected && !token.IsCancellationRequested)
                {
                    var (type, payload) = await IpcSerializer.ReadPacketAsync(stream, token);

                    // Reset inactivity timeout on any client activity
                    if (!inactivityCts.IsCancellationRequested)
                    {
                        inactivityCts.CancelAfter(inactivityTimeout);
                    }

                    // Only Command and Health packets are acted on; other packet types are read
                    // and ignored. A Command whose payload is not a CommandDto is dropped.
                    switch (type)
                    {
                        case PacketType.Command:
                            if (payload is CommandDto cmd)
                            {
                                await HandleCommandAsync(cmd);
                            }
                            break;
                        case PacketType.Health:
                            await SendHealthResponseAsync(stream, token);
                            break;
                    }
                }
            }
            catch (EndOfStreamException)
            {
                _logger.LogInformation("Client disconnected");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing connection");
            }
        }
        finally
        {
            bool wasActive;
            lock (connectedClients)
            {
                // Remove doubles as an ownership check: it returns false if StopAsync already
                // cleared the dictionary and disposed the stream.
                wasActive = connectedClients.Remove(clientId);
            }

            if (wasActive)
            {
                try { await stream.DisposeAsync(); } catch { }
                _logger.LogInformation($"Client disconnected. Active IPC clients: {GetConnectedClientCount()}");
            }

            // Not raised during shutdown, so subscribers hear about disconnects only while the
            // server keeps running.
            if (isRunning && !token.IsCancellationRequested)
            {
                try { ClientDisconnected?.Invoke(this, EventArgs.Empty); } catch { }
            }
        }
    }

    /// <summary>
    /// Commands share _orchestratorCts and _orchestratorTask. Start and Resume launch a run only
    /// when none is active, Stop and Pause cancel the run and wait for it to end, and Shutdown
    /// cancels without waiting. Exceptions are logged, not rethrown, so one failing command does
    /// not end the client's read loop.
    /// </summary>
    private async Task HandleCommandAsync(CommandDto command)
    {
        try
        {
            switch (command.Type)
            {
                case CommandType.Start:
                    // Only start if not already running
                    if (_orchestratorTask == null || _orchestratorTask.IsCompleted)
                    {
                        _logger.LogInformation("Starting orchestrator...");
                        _orchestratorCts = new CancellationTokenSource();
                        // The run goes to the thread pool with autoCompleteIngestion set to true.
                        _orchestratorTask = Task.Run(() => orchestrator.StartAllAsync(_orchestratorCts.Token, autoCompleteIngestion: true));
                    }
                    break;
                case CommandType.Stop:
                    _logger.LogInformation("Stopping orchestrator...");
                    // Nothing happens when no run was started. Exceptions from the ending run,
                    // including cancellation, are swallowed while awaiting it.
                    if (_orchestratorCts != null)
                    {
                        _orchestratorCts.Cancel();
                        _orchestratorCts = null;
                        if (_orchestratorTask != null)
                        {
                            try { await _orchestratorTask; } catch { }
                            _orchestratorTask = null;
                        }
                    }
                    break;
                case CommandType.Pause:
                    // Full agent pause: cancel the current ingestion run and keep the worker alive.
                    _logger.LogInformation("Pause command received; stopping orchestrator run while keeping worker alive.");
                    // The same steps as Stop: the process and pipe stay up, and only the
                    // orchestrator run ends.
                    if (_orchestratorCts != null)
                    {
                        _orchestratorCts.Cancel();
                        _orchestratorCts = null;
                        if (_orchestratorTask != null)
                        {
                            try { await _orchestratorTask; } catch { }
                            _orchestratorTask = null;
                        }
                    }
                    break;
                case CommandType.Resume:
                    // Resume only when no active run exists.
                    if (_orchestratorTask == null || _orchestratorTask.IsCompleted)
                    {
                        _logger.LogInformation("Resume command received; starting orchestrator.");
                        _orchestratorCts = new CancellationTokenSource();
                        _orchestratorTask = Task.Run(() => orchestrator.StartAllAsync(_orchestratorCts.Token, autoCompleteIngestion: true));
                    }
                    break;
                case CommandType.Shutdown:
                    _logger.LogInformation("Shutdown command received.");
                    // Cancel the orchestrator before requesting shutdown.
                    if (_orchestratorCts != null)
                    {
                        // The run is cancelled but not awaited; the fields keep their values while
                        // the host handles ForceShutdownRequested.
                        _orchestratorCts.Cancel();
                    }
                    ForceShutdownRequested?.Invoke(this, EventArgs.Empty);
                    break;
                case CommandType.SetPriority:
                    // The payload must be a string that Enum.TryParse maps to a
                    // ProcessingPriority, which also accepts numeric text. Anything else is only
                    // logged as a warning.
                    if (command.Payload is string p && Enum.TryParse<ProcessingPriority>(p, out var priority))
                    {
                         _logger.LogInformation($"Setting processing priority to {priority}");
                         await orchestrator.SetProcessingPriorityAsync(priority).ConfigureAwait(false);
                    }
                    else
                    {
                        _logger.LogWarning($"SetPriority: invalid payload '{command.Payload}'");
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error executing command {command.Type}");
        }
    }

    private async Task SendHealthResponseAsync(NamedPipeServerStream stream, CancellationToken token)
    {
        // Uptime is measured from construction, not from StartAsync.
        var health = new HealthDto
        {
            Status = WorkerStatus.Healthy,
            Uptime = DateTime.UtcNow - startTime,
            Version = "1.0.0",
            Timestamp = DateTime.UtcNow
        };

        // Shares the broadcast lock so a health reply cannot split a progress or thumbnail packet
        // on the same stream.
        await _writeLock.WaitAsync();
        try
        {
            if (stream.IsConnected)
            {
                await IpcSerializer.WritePacketAsync(stream, PacketType.Health, health, token);
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task FlushThumbnailBatchAsync()
    {
        await _thumbnailCoalesceLock.WaitAsync();
        List<int> ids;
        try
        {
            if (_pendingThumbnailIds.Count == 0)
            {
                return;
            }

            // IDs are copied and the list cleared under the lock, so batches arriving during the
            // send accumulate in the pending list.
            ids = new List<int>(_pendingThumbnailIds);
            _pendingThumbnailIds.Clear();
        }
        finally
        {
            _thumbnailCoalesceLock.Release();
        }

        // Snapshot clients
        List<NamedPipeServerStream> clients;
        lock (connectedClients)
        {
            clients = new List<NamedPipeServerStream>(connectedClients.Values);
        }

        // With no clients connected, the copied IDs are dropped rather than re-queued.
        if (clients.Count == 0) return;

        // Every connected client receives the same DTO. A broken pipe skips only that client,
        // while other errors end the loop and are logged as warnings.
        await _writeLock.WaitAsync();
        try
        {
            var dto = new ThumbnailBatchDto { ImageIds = ids };
            foreach (var client in clients)
            {
                if (client.IsConnected)
                {
                    try
                    {
                        await IpcSerializer.WritePacketAsync(client, PacketType.ThumbnailBatch, dto);
                        _logger.LogDebug($"[IpcServer] Sent ThumbnailBatch: {ids.Count} ids");
                    }
                    catch (System.IO.IOException)
                    {
                        // Ignore broken pipes
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (ex is not System.IO.IOException)
            {
                _logger.LogWarning($"[IpcServer] Failed to send thumbnail batch: {ex.Message}");
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Builds one ProgressSnapshotDto from the orchestrator snapshot and writes it to every
    /// connected client; nothing is built when no client is connected.
    /// </summary>
    private async Task SendProgressUpdateAsync(ProgressSnapshot snapshot)
    {
        // Snapshot clients to avoid holding lock during I/O
        List<NamedPipeServerStream> clients;
        lock (connectedClients)
        {
            clients = new List<NamedPipeServerStream>(connectedClients.Values);
        }

        if (clients.Count == 0) return;

        try
        {
            // IsRunning covers Running and Starting, and IsPaused is set for Stopping. Missing
            // service or folder lists become empty, and ServiceProcessedCounts is copied into a
            // case-insensitive dictionary. ProgressPercentage is session-processed over images on
            // disk: 250 of 1000 gives 25.0, and 0 on disk gives 0.0. CurrentOperation is the first
            // service with work this session, else Idle.
            var dto = new ProgressSnapshotDto
            {
                IsRunning = snapshot.State == ProcessingState.Running || snapshot.State == ProcessingState.Starting,
                IsPaused = snapshot.State == ProcessingState.Stopping,
                ProcessingState = snapshot.State,
                TotalItems = snapshot.TotalImageCount,
                ProcessedItems = snapshot.Services?.Sum(s => s.ProcessedThisSession) ?? 0,
                QueuedItems = snapshot.Services?.Sum(s => s.InboundQueueDepth) ?? 0,
                TotalImagesOnDisk = snapshot.TotalImagesOnDisk,
                TotalImagesProcessedThisSession = snapshot.TotalImagesProcessedThisSession,
                TotalMediaSourceDirectoriesCount = snapshot.TotalMediaSourceDirectoriesCount,
                OverallThroughputImagesPerSecond = snapshot.OverallThroughputImagesPerSecond,
                ServiceProcessedCounts = snapshot.ServiceProcessedCounts != null
                    ? new System.Collections.Generic.Dictionary<string, int>(snapshot.ServiceProcessedCounts, System.StringComparer.OrdinalIgnoreCase)
                    : new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase),
                Services = snapshot.Services?.Select(service => new ServiceProgress
                {
                    ServiceName = service.ServiceName,
                    InboundQueueDepth = service.InboundQueueDepth,
                    OutboundQueueDepth = service.OutboundQueueDepth,
                    ProcessedThisSession = service.ProcessedThisSession,
                    ProcessedPreviously = service.ProcessedPreviously,
                    ItemsPerSecond = service.ItemsPerSecond
                }).ToList() ?? new(),
                FolderProgress = snapshot.FolderProgress?.Select(folder => new FolderProcessingProgress
                {
                    FolderPath = folder.FolderPath,
                    ServiceName = folder.ServiceName,
                    ProcessedCount = folder.ProcessedCount,
                    TotalImagesInFolder = folder.TotalImagesInFolder
                }).ToList() ?? new(),
                ProgressPercentage = snapshot.TotalImagesOnDisk > 0
                    ? (double)snapshot.TotalImagesProcessedThisSession / snapshot.TotalImagesOnDisk * 100.0
                    : 0.0,
                StartTime = snapshot.ProcessingStartTime,
                LastUpdateTime = snapshot.Timestamp,
                CurrentOperation = snapshot.Services?.FirstOrDefault(s => s.ProcessedThisSession > 0)?.ServiceName ?? "Idle",
                CurrentPriority = orchestrator.CurrentPriority
            };

            _logger.LogDebug($"[IpcServer] Sending progress: TotalOnDisk={dto.TotalImagesOnDisk}, TotalItems={dto.TotalItems}, IsRunning={dto.IsRunning}, Processed={dto.TotalImagesProcessedThisSession}, Throughput={dto.OverallThroughputImagesPerSecond:F1}/s");

            await _writeLock.WaitAsync();
            try
            {
                // Broadcast to all clients
                foreach (var client in clients)
                {
                    if (client.IsConnected)
                    {
                        try
                        {
                            // This write takes no cancellation token; only IOExceptions from a
                            // dropped client are caught and skipped per client.
                            await IpcSerializer.WritePacketAsync(client, PacketType.ProgressUpdate, dto, CancellationToken.None);
                        }
                        catch (IOException)
                        {
                            // Ignore broken pipes
                        }
                    }
                }
            }
            finally
            {
                _writeLock.Release();
            }
        }
        catch (Exception ex)
        {
            if (ex is not IOException)
            {
                _logger.LogWarning($"Failed to send progress update: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Copies the values under the dictionary lock, giving callers a list they can iterate while
    /// clients connect or leave.
    /// </summary>
    private List<NamedPipeServerStream> GetConnectedClientsSnapshot()
    {
        lock (connectedClients)
        {
            return new List<NamedPipeServerStream>(connectedClients.Values);
        }
    }

    private int GetConnectedClientCount()
    {
        lock (connectedClients)
        {
            return connectedClients.Count;
        }
    }
}
