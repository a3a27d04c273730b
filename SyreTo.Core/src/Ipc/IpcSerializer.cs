/*
 * Frames JSON messages on a stream as a fixed-size binary PacketHeader followed by UTF-8 JSON
 * bytes. Writers serialize the payload first so its length can go in the header. Readers take the
 * header, check it, then read exactly that many payload bytes before deserializing. Both sides
 * share one options object, so names and null handling stay consistent.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SyreTo.Core.Ipc;

public static class IpcSerializer
{
    /// <summary>
    /// Property names match in any case when read; null properties are left out when written, so a
    /// CommandDto with a null Payload is sent without that field.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static async Task WritePacketAsync<T>(
        Stream stream,
        PacketType packetType,
        T payload,
        CancellationToken cancellationToken = default)
    {
        // Serialize payload to JSON
        byte[] payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, jsonOptions);

        // Create packet header
        var header = new PacketHeader(
            1,
            packetType,
            payloadBytes.Length
        );

        // Write header to stream using BinaryWriter
        using var headerStream = new MemoryStream();
        // Disposing the writer flushes the header into headerStream before ToArray, which
        // MemoryStream still allows after it is closed.
        using (var writer = new BinaryWriter(headerStream))
        {
            header.WriteTo(writer);
        }

        // Write header, then payload
        byte[] headerBytes = headerStream.ToArray();
        // The header goes out before the payload, so the reader learns the payload length first;
        // FlushAsync then pushes both writes through any stream buffering.
        await stream.WriteAsync(headerBytes, 0, headerBytes.Length, cancellationToken);
        await stream.WriteAsync(payloadBytes, 0, payloadBytes.Length, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// The caller picks T; it is not checked against the header's type, which is returned so the
    /// caller can check it.
    /// </summary>
    public static async Task<(PacketType type, T payload)> ReadPacketAsync<T>(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        // Read header
        byte[] headerBytes = new byte[PacketHeader.Size];
        // A count of 0 means the stream ended cleanly between packets; any count short of
        // PacketHeader.Size means it ended mid-header, so the stream ended after 3 header bytes
        // reports "got 3".
        int bytesRead = await ReadFullyAsync(stream, headerBytes, cancellationToken);
        
        // Handle EOF (0 bytes = no more data, throw EndOfStreamException)
        if (bytesRead == 0)
        {
            throw new EndOfStreamException("Stream closed");
        }
        
        // Handle partial read
        if (bytesRead < PacketHeader.Size)
        {
            throw new InvalidOperationException($"Incomplete header: expected {PacketHeader.Size} bytes, got {bytesRead}");
        }

        PacketHeader header;
        using (var headerStream = new MemoryStream(headerBytes))
        using (var reader = new BinaryReader(headerStream))
        {
            header = PacketHeader.ReadFrom(reader);
        }

        // Read payload
        if (header.PayloadLength < 0)
        {
            // A negative length is rejected here because ReadPayloadAsync would otherwise get a
            // negative buffer size.
            throw new InvalidOperationException($"Invalid payload length: {header.PayloadLength}");
        }
        byte[] payloadBytes = await ReadPayloadAsync(stream, header.PayloadLength, cancellationToken);

        // Deserialize JSON
        var payload = JsonSerializer.Deserialize<T>(payloadBytes, jsonOptions);
        // If the JSON is the literal null, Deserialize returns null and it is passed through
        // unchecked.
        return (header.Type, payload!)!;
    }

    // Convenience method for untyped packets (auto-detects type)
    public static async Task<(PacketType type, object? payload)> ReadPacketAsync(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        // Read header
        byte[] headerBytes = new byte[PacketHeader.Size];
        int bytesRead = await ReadFullyAsync(stream, headerBytes, cancellationToken);
        
        // Handle EOF (0 bytes = no more data, throw EndOfStreamException)
        if (bytesRead == 0)
        {
            throw new EndOfStreamException("Stream closed");
        }
        
        // Handle partial read
        if (bytesRead < PacketHeader.Size)
        {
            throw new InvalidOperationException($"Incomplete header: expected {PacketHeader.Size} bytes, got {bytesRead}");
        }

        PacketHeader header;
        using (var headerStream = new MemoryStream(headerBytes))
        using (var reader = new BinaryReader(headerStream))
        {
            header = PacketHeader.ReadFrom(reader);
        }

        // Read payload
        if (header.PayloadLength < 0)
        {
            throw new InvalidOperationException($"Invalid payload length: {header.PayloadLength}");
        }
        // Payload bytes are consumed for every type, including Ack and unknown types that map to
        // null, so the next read starts on a header.
        byte[] payloadBytes = await ReadPayloadAsync(stream, header.PayloadLength, cancellationToken);

        // Deserialize based on type
        object? payload = header.Type switch
        {
            PacketType.ProgressUpdate => JsonSerializer.Deserialize<ProgressSnapshotDto>(payloadBytes, jsonOptions),
            PacketType.Command => JsonSerializer.Deserialize<CommandDto>(payloadBytes, jsonOptions),
            PacketType.Health => JsonSerializer.Deserialize<HealthDto>(payloadBytes, jsonOptions),
            PacketType.ThumbnailBatch => JsonSerializer.Deserialize<ThumbnailBatchDto>(payloadBytes, jsonOptions),
            PacketType.Ack => null, // No payload for Ack
            PacketType.Error => JsonSerializer.Deserialize<string>(payloadBytes, jsonOptions),
            _ => null
        };

        // Error payloads come back as string; unknown types give a null payload but still report
        // their type.
        return (header.Type, payload);
    }

    // Reads exactly length bytes, growing the buffer only as data actually arrives
    private static async Task<byte[]> ReadPayloadAsync(Stream stream, int length, CancellationToken cancellationToken)
    {
        // The chunk is capped at 81920, so a large declared length is not allocated up front. For
        // 200000 bytes, reads are at most 81920, 81920, then 36160. For length 0 the loop is
        // skipped and an empty array is returned.
        int chunkSize = Math.Min(length, 81920);
        using var payloadStream = new MemoryStream(chunkSize);
        byte[] chunk = new byte[chunkSize];
        int total = 0;
        while (total < length)
        {
            // Never ask for more than the remaining bytes, so bytes of the following packet stay
            // in the stream.
            int read = await stream.ReadAsync(chunk, 0, Math.Min(chunk.Length, length - total), cancellationToken);
            if (read == 0)
            {
                break;
            }
            payloadStream.Write(chunk, 0, read);
            total += read;
        }

        // The stream ended before the declared length arrived.
        if (total < length)
        {
            throw new InvalidOperationException($"Incomplete payload: expected {length} bytes, got {total}");
        }
        return payloadStream.ToArray();
    }

    // Reads until the buffer is full or the stream ends; returns the number of bytes read
    private static async Task<int> ReadFullyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        // ReadAsync may return fewer bytes than requested, so this loops; the result is short of
        // buffer.Length only when the stream ends.
        int total = 0;
        while (total < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer, total, buffer.Length - total, cancellationToken);
            if (read == 0)
            {
                break;
            }
            total += read;
        }
        return total;
    }
}
