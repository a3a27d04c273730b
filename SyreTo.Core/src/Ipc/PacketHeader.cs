/*
 * Defines the fixed 6-byte packet header: one version byte, one type byte, then a 4-byte payload
 * length. WriteTo and ReadFrom use the same field order, so a header written by one reads back
 * unchanged through the other.
 */
using System;
using System.IO;

namespace SyreTo.Core.Ipc;

/// <summary>
/// Represents the binary header for all IPC packets.
/// Format: [Version:Byte][Type:Byte][PayloadLength:Int32] = 6 bytes
/// </summary>
public readonly struct PacketHeader
{
    public const int Size = 6;

    public PacketHeader(byte version, PacketType type, int payloadLength)
    {
        Version = version;
        Type = type;
        PayloadLength = payloadLength;
    }

    public byte Version { get; }
    public PacketType Type { get; }
    public int PayloadLength { get; }

    public void WriteTo(BinaryWriter writer)
    {
        writer.Write(Version);
        writer.Write((byte)Type);
        writer.Write(PayloadLength);
    }

    /// <summary>
    /// Any type byte is cast to PacketType as-is; a stream ending early throws
    /// EndOfStreamException.
    /// </summary>
    public static PacketHeader ReadFrom(BinaryReader reader)
    {
        var version = reader.ReadByte();
        var type = (PacketType)reader.ReadByte();
        var length = reader.ReadInt32();
        return new PacketHeader(version, type, length);
    }
}
