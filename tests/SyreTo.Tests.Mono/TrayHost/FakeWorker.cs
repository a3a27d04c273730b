// Test-only stand-in for the worker's IPC end: it listens on the Unix domain socket where .NET's
// NamedPipeServerStream puts pipe <name> on Linux (<temp>/CoreFxPipe_<name>) and speaks the packet
// format [version=1][PacketType byte][Int32 LE length][UTF-8 JSON], written here by hand.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SyreTo.Core.Ipc;
using Xunit;

namespace SyreTo.Tests.Mono.TrayHost;

/// <summary>
/// One connection is current at a time: Send writes to the socket WaitForClient last took, while
/// every accepted socket, current or not, has its own reader feeding the shared command queue.
/// </summary>
internal sealed class FakeWorker : IDisposable
{
    private readonly Socket listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private readonly BlockingCollection<Socket> accepted = new();
    private readonly BlockingCollection<(CommandType Type, string? Payload)> commands = new();
    private Socket? client;

    public FakeWorker(string pipeName)
    {
        SocketPath = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        // A socket file left behind by an earlier run would make Bind fail, so it is removed
        // first.
        File.Delete(SocketPath);
        listener.Bind(new UnixEndPoint(SocketPath));
        listener.Listen(4);
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    // Each connection, including a reconnect after DropClient, is queued for
                    // WaitForClient and read on its own background thread, so accepting the next
                    // one never waits on a reader.
                    var socket = listener.Accept();
                    accepted.Add(socket);
                    new Thread(() => ReadLoop(socket)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }) { IsBackground = true }.Start();
    }

    public string SocketPath { get; }

    public void WaitForClient()
    {
        // Takes the oldest accepted socket not yet taken, so after a drop a second call waits for
        // the reconnect; fails after 15 s.
        Assert.True(accepted.TryTake(out client, 15000), "the tray host did not connect to " + SocketPath);
    }

    public void Send(PacketType type, object payload)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(payload, payload.GetType());
        var header = new byte[6];
        header[0] = 1;
        header[1] = (byte)type;
        // Length goes in bytes 2 to 5 in the machine's byte order; for a 42-byte body on a
        // little-endian machine they read 2A 00 00 00.
        BitConverter.GetBytes(body.Length).CopyTo(header, 2);
        client!.Send(header.Concat(body).ToArray());
    }

    public (CommandType Type, string? Payload) NextCommand()
    {
        Assert.True(commands.TryTake(out var command, 10000), "no command reached the worker");
        return command;
    }

    public bool HasCommand() => commands.Count > 0;

    public void DropClient()
    {
        // Exchange gives the socket to one caller only; a later drop or Dispose after a drop finds
        // null and does nothing.
        var socket = Interlocked.Exchange(ref client, null);
        socket?.Shutdown(SocketShutdown.Both);
        socket?.Close();
    }

    private void ReadLoop(Socket socket)
    {
        try
        {
            var header = new byte[6];
            while (ReadExactly(socket, header))
            {
                var body = new byte[BitConverter.ToInt32(header, 2)];
                if (!ReadExactly(socket, body))
                {
                    return;
                }

                // Other packet types are still read to their end, which keeps the stream aligned
                // on the next header, and are then discarded.
                if ((PacketType)header[1] == PacketType.Command)
                {
                    using var json = JsonDocument.Parse(body);
                    // A Payload property is optional and becomes null when absent; Type is read as
                    // a number and cast to CommandType.
                    var payload = json.RootElement.TryGetProperty("Payload", out var p) ? p.GetString() : null;
                    commands.Add(((CommandType)json.RootElement.GetProperty("Type").GetInt32(), payload));
                }
            }
        }
        catch (Exception)
        {
            // The socket was closed.
        }
    }

    private static bool ReadExactly(Socket socket, byte[] buffer)
    {
        // Receive may return fewer bytes than asked, so the loop keeps filling from the offset
        // reached; a zero-byte read means the peer closed.
        for (int total = 0, read; total < buffer.Length; total += read)
        {
            read = socket.Receive(buffer, total, buffer.Length - total, SocketFlags.None);
            if (read == 0)
            {
                return false;
            }
        }

        return true;
    }

    public void Dispose()
    {
        // Closing the listener makes the blocked Accept throw, which ends the accept thread.
        DropClient();
        listener.Close();
        File.Delete(SocketPath);
    }

    /// <summary>sockaddr_un: family, then the path as a NUL-terminated byte string.</summary>
    private sealed class UnixEndPoint(string path) : EndPoint
    {
        public override AddressFamily AddressFamily => AddressFamily.Unix;

        public override SocketAddress Serialize()
        {
            var bytes = Encoding.UTF8.GetBytes(path);
            // Two bytes for the family, the path, then one byte left at zero as the terminator: a
            // 40-byte path gives a 43-byte address.
            var address = new SocketAddress(AddressFamily.Unix, 2 + bytes.Length + 1);
            for (int i = 0; i < bytes.Length; i++)
            {
                address[2 + i] = bytes[i];
            }

            return address;
        }

        public override EndPoint Create(SocketAddress socketAddress) => new UnixEndPoint(path);
    }
}
