using System.IO.Pipes;

namespace SyreTo.Installer.Core;

/// <summary>
/// One-shot named-pipe server used by the installer to wait for an ack byte from the
/// launched main app, confirming that the app process actually started and connected
/// to the pipe.
/// </summary>
public sealed class LaunchAckServer : IDisposable
{
    /// <summary>
    /// Unique pipe name. Pass this to the app so it can connect after it starts.
    /// </summary>
    public string PipeName { get; } = $"SyreTo.LaunchAck.{Guid.NewGuid():N}";

    /// <summary>The byte value that signals a successful launch acknowledgement.</summary>
    public const byte AckByte = 0xAC;

    private NamedPipeServerStream? _pipe;
    private bool _disposed;
    private readonly CancellationTokenSource _disposeCts = new();

    /// <summary>
    /// Waits up to <paramref name="timeout"/> for the app to connect to the pipe and
    /// write the ack byte. Returns <c>true</c> only if the ack byte is received.
    /// </summary>
    /// <param name="timeout">Maximum amount of time to wait for the app to connect + ack.</param>
    /// <param name="log">Optional diagnostic callback; writes are prefixed with [LaunchAck].</param>
    /// <returns><c>true</c> if the app acknowledged that it successfully launched.</returns>
    public async Task<bool> WaitForAckAsync(TimeSpan timeout, Action<string>? log = null)
    {
        try
        {
            _pipe = new NamedPipeServerStream(
                PipeName,
                PipeDirection.In,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);

            log?.Invoke($"[LaunchAck] Pipe server listening on: {PipeName} (timeout: {timeout.TotalSeconds:0}s)");

            using var timeoutCts = new CancellationTokenSource(timeout);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                timeoutCts.Token, _disposeCts.Token);
            // linkedCts fires when timeout or dispose occurs, causing the await to
            // throw OperationCanceledException. Mono does not watch the token while waiting, so
            // the pipe is also closed when it fires, and the error that follows counts as the
            // cancellation.
            var pipe = _pipe;
            using var closeOnCancel = linkedCts.Token.Register(() => pipe.Dispose());
            var buf = new byte[1];
            int bytesRead;
            try
            {
                await _pipe.WaitForConnectionAsync(linkedCts.Token).ConfigureAwait(false);
                log?.Invoke("[LaunchAck] App connected to ack pipe — reading ack byte.");
                bytesRead = await _pipe.ReadAsync(buf, linkedCts.Token).ConfigureAwait(false);
            }
            catch (Exception) when (linkedCts.IsCancellationRequested)
            {
                throw new OperationCanceledException(linkedCts.Token);
            }
            bool acked = bytesRead == 1 && buf[0] == AckByte;

            log?.Invoke(acked
                ? $"[LaunchAck] Ack received (0x{buf[0]:X2}) — app launched successfully."
                : $"[LaunchAck] Unexpected ack value (read={bytesRead}, byte=0x{(bytesRead > 0 ? buf[0] : 0):X2}).");

            return acked;
        }
        catch (OperationCanceledException)
        {
            log?.Invoke(_disposed
                ? "[LaunchAck] Ack wait cancelled — server was disposed."
                : "[LaunchAck] Ack wait timed out — app did not respond in time.");
            return false;
        }
        catch (Exception ex)
        {
            log?.Invoke($"[LaunchAck] Ack wait failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Disposes the underlying named-pipe server, which unblocks any pending
    /// <see cref="WaitForAckAsync"/> call with a false result.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _disposeCts.Cancel(); } catch { }
        try { _disposeCts.Dispose(); } catch { }
        try { _pipe?.Dispose(); } catch { }
    }
}
