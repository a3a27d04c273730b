/*
 * Maintains a connection to a named pipe on the local machine, reconnecting with exponential
 * backoff and turning each incoming packet into an event. Start launches ConnectLoopAsync, which
 * connects, then runs ListenLoopAsync and HeartbeatLoopAsync over the same pipe and, once both
 * finish, disposes the pipe and waits before the next attempt. Incoming packets are decoded by
 * IpcSerializer and dispatched by PacketType to typed events. Commands, health requests and
 * heartbeats are all written through WritePacketLockedAsync, which lets one write run at a time.
 * StopAsync cancels the shared token and disposes the pipe so a pending read fails, then awaits
 * the loop.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using SyreTo.Core.Logging;

namespace SyreTo.Core.Ipc;

public class IpcClient : IDisposable
{
  private readonly string pipeName;
  private readonly ILiveGalleryLogger _logger;
  /// <summary>
  /// Replaced on each connection attempt and set to null after disposal, so the send methods can
  /// detect that no pipe is open.
  /// </summary>
  private NamedPipeClientStream? pipeClient;
  private Task? listenerTask;
  /// <summary>
  /// A non-null value marks the client as started: Start returns early when it is set, and
  /// StopAsync returns early when it is null.
  /// </summary>
  private CancellationTokenSource? cancellationTokenSource;
  private bool isConnected;

  public event EventHandler? Connected;
  public event EventHandler? Disconnected;
  public event EventHandler<ProgressSnapshotDto>? ProgressUpdateReceived;
  public event EventHandler<HealthDto>? HealthReceived;
  public event EventHandler<ThumbnailBatchDto>? ThumbnailBatchReadyReceived;
  public event EventHandler<string>? ErrorReceived;
  public event EventHandler<PacketType>? PacketReceived;

  public bool IsConnected => isConnected;

  // Configuration for reconnection and heartbeat
  private readonly TimeSpan reconnectDelay = TimeSpan.FromSeconds(1);
  private readonly TimeSpan maxReconnectDelay = TimeSpan.FromSeconds(30);
  /// <summary>
  /// Starts at reconnectDelay, doubles after each wait up to maxReconnectDelay, and returns to
  /// reconnectDelay after a successful connect.
  /// </summary>
  private TimeSpan currentReconnectDelay;
  private Task? heartbeatTask;
  /// <summary>
  /// The semaphore's single slot holds the exclusive right to write to the pipe.
  /// </summary>
  private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

  public IpcClient(string pipeName, ILiveGalleryLogger logger)
    {
        this.pipeName = pipeName;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        currentReconnectDelay = reconnectDelay;
    }

  public void Start()
  {
    if (cancellationTokenSource != null)
    {
      _logger.LogDebug("IpcClient.Start called when already started - skipping.");
      return;
    }

    cancellationTokenSource = new CancellationTokenSource();
    listenerTask = ConnectLoopAsync(cancellationTokenSource.Token);
  }

  public async Task StopAsync()
  {
    if (cancellationTokenSource == null)
      return;

    // Cancel first so that both loops and any pending delay see the request before the pipe goes
    // away.
    cancellationTokenSource.Cancel();

    // Dispose the pipe to force any blocking ReadPacketAsync to throw and exit the listen loop.
    if (pipeClient != null)
    {
      try
      {
        pipeClient.Dispose();
      }
      catch
      {
      }
      pipeClient = null;
    }

    if (listenerTask != null)
    {
      try
      {
        // ConnectLoopAsync can end as canceled when the reconnect delay is interrupted, so the
        // exception is swallowed here.
        await listenerTask;
      }
            catch
            {
            }
        }

        // Clearing the source lets Start be called again after a stop.
        cancellationTokenSource = null;
        isConnected = false;
    }

    private async Task ConnectLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                _logger.LogInformation("Connecting to worker pipe: " + pipeName);
                pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // If no server accepts within 5000 ms, this throws TimeoutException, which is logged and
        // followed by another attempt.
        await pipeClient.ConnectAsync(5000, cancellationToken);

        isConnected = true;
				// reset backoff on successful connect
				currentReconnectDelay = reconnectDelay;
                _logger.LogInformation("Connected to worker");
        Connected?.Invoke(this, EventArgs.Empty);

        // Start heartbeat loop to keep the pipe active
        heartbeatTask = HeartbeatLoopAsync(pipeClient, cancellationToken);

        await ListenLoopAsync(pipeClient, cancellationToken);
        // The heartbeat loop may be inside its 10-second delay when the listen loop ends, so the
        // cleanup in finally can wait up to that long.
        await heartbeatTask.ConfigureAwait(false);
      }
      catch (TimeoutException)
            {
                _logger.LogWarning("Connection to worker timed out, retrying...");
            }
            catch (OperationCanceledException)
            {
                // Cancellation during ConnectAsync or the loops leaves the retry loop without a
                // further delay.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error connecting to worker");
            }
            finally
      {
        // Disconnected is raised only for attempts that reached the connected state, so failed
        // connects do not fire it.
        if (isConnected)
        {
          isConnected = false;
          Disconnected?.Invoke(this, EventArgs.Empty);
        }

        if (pipeClient != null)
        {
          try
          {
            pipeClient.Dispose();
          }
          catch
          {
          }
          pipeClient = null;
        }
      }

      if (!cancellationToken.IsCancellationRequested)
      {
                _logger.LogInformation($"Reconnecting in {currentReconnectDelay.TotalSeconds} seconds...");
                // If Stop cancels during this delay, the OperationCanceledException is not caught
                // inside the loop and ends the whole task.
                await Task.Delay(currentReconnectDelay, cancellationToken);
                // Exponential backoff capped at maxReconnectDelay
                currentReconnectDelay = TimeSpan.FromMilliseconds(Math.Min(currentReconnectDelay.TotalMilliseconds * 2, maxReconnectDelay.TotalMilliseconds));
            }
        }
    }

    private async Task ListenLoopAsync(NamedPipeClientStream pipe, CancellationToken cancellationToken)
    {
        try
        {
            while (pipe.IsConnected && !cancellationToken.IsCancellationRequested)
            {
                // The payload comes back as an object and is type-checked in each case below.
                var (packetType, payload) = await IpcSerializer.ReadPacketAsync(pipe, cancellationToken);

                // Always signal that a packet of any type was received
                PacketReceived?.Invoke(this, packetType);

                // A packet whose payload is not of the expected type is dropped without an event.
                switch (packetType)
                {
                    case PacketType.ProgressUpdate:
                        if (payload is ProgressSnapshotDto progressSnapshot)
                        {
                            _logger.LogDebug($"[IpcClient] ProgressUpdate received: TotalOnDisk={progressSnapshot.TotalImagesOnDisk}, TotalItems={progressSnapshot.TotalItems}, IsRunning={progressSnapshot.IsRunning}");
                            ProgressUpdateReceived?.Invoke(this, progressSnapshot);
                        }
                        break;

                    case PacketType.Health:
                        if (payload is HealthDto health)
                            HealthReceived?.Invoke(this, health);
                        break;

                    case PacketType.ThumbnailBatch:
                        if (payload is ThumbnailBatchDto batch)
                            ThumbnailBatchReadyReceived?.Invoke(this, batch);
                        break;

                    case PacketType.Error:
                        if (payload is string error)
                            ErrorReceived?.Invoke(this, error);
                        break;
                }
      }
    }
    catch (EndOfStreamException)
    {
            _logger.LogInformation("Worker disconnected");
    }
    catch (Exception ex)
    {
            _logger.LogError(ex, "Error in listen loop");
    }
  }

  private async Task HeartbeatLoopAsync(NamedPipeClientStream pipe, CancellationToken cancellationToken)
  {
    try
    {
      while (pipe.IsConnected && !cancellationToken.IsCancellationRequested)
      {
        await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);

        // Checked again after the delay because the pipe may have closed or Stop may have run
        // while waiting.
        if (!pipe.IsConnected || cancellationToken.IsCancellationRequested)
          break;

        // Send a lightweight heartbeat packet to keep the pipe active
        await WritePacketLockedAsync<object?>(pipe, PacketType.Health, null, cancellationToken).ConfigureAwait(false);
			}
    }
    catch (OperationCanceledException)
    {
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Error in heartbeat loop");
    }
  }

  public async Task SendCommandAsync(CommandDto command, CancellationToken cancellationToken = default)
  {
    // This check reads state set by ConnectLoopAsync, so a pipe that drops just after it passes
    // makes the write fail instead.
    if (!isConnected || pipeClient == null)
      throw new InvalidOperationException("Not connected to worker");

    try
    {
      await WritePacketLockedAsync(pipeClient, PacketType.Command, command, cancellationToken);
    }
    catch (Exception ex)
    {
            _logger.LogError(ex, "Error sending command");
      // The exception is rethrown so the caller sees the failure after it is logged.
      throw;
    }
  }

  public async Task RequestHealthAsync(CancellationToken cancellationToken = default)
  {
    if (!isConnected || pipeClient == null)
      throw new InvalidOperationException("Not connected to worker");

    try
    {
      await WritePacketLockedAsync<object?>(pipeClient, PacketType.Health, null, cancellationToken);
    }
    catch (Exception ex)
    {
            _logger.LogError(ex, "Error requesting health");
      throw;
    }
  }

  /// <summary>Writes one packet while holding the write lock, so the heartbeat and commands never interleave on the pipe.</summary>
  private async Task WritePacketLockedAsync<T>(Stream pipe, PacketType packetType, T payload, CancellationToken cancellationToken)
  {
    // The wait comes before the try so that Release runs only when the slot was actually taken,
    // even if the wait is canceled.
    await writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      await IpcSerializer.WritePacketAsync(pipe, packetType, payload, cancellationToken).ConfigureAwait(false);
    }
    finally
    {
      writeLock.Release();
    }
  }

	public void Dispose()
  {
    // Blocks the calling thread until StopAsync has awaited the connection loop.
    StopAsync().GetAwaiter().GetResult();
  }
}
