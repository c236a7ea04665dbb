/*
 * Defines a request carrying only a map name and its reply, which carries the name, tileset name,
 * window radius, segment width and height, a 32-bit RawSize and a deflated byte payload. Both
 * classes read their fields in the order they were written.
 */
using System;

namespace GShared.Networking.Packets;

public sealed class GmapRequestPacket : IPacket
{
    public string Name = "";

    public PacketId Id => PacketId.GmapRequest;

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);

    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

/// <summary>Server→client response to GmapRequestPacket.</summary>
public sealed class GmapDataPacket : IPacket
{
    public string Name = "";
    public string TilesetName = "";
    public byte WindowRadius;
    public ushort SegWidth;
    public ushort SegHeight;
    public uint RawSize;
    /// <summary>
    /// Defaults to an empty array, so an unset packet still has an array to hand to WriteBytes.
    /// </summary>
    public byte[] DeflatedData = Array.Empty<byte>();

    public PacketId Id => PacketId.GmapData;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(TilesetName);
        writer.WriteByte(WindowRadius);
        writer.WriteUInt16(SegWidth);
        writer.WriteUInt16(SegHeight);
        writer.WriteUInt32(RawSize);
        // The byte payload is written last, after all fixed-size fields.
        writer.WriteBytes(DeflatedData);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        TilesetName = reader.ReadString();
        WindowRadius = reader.ReadByte();
        SegWidth = reader.ReadUInt16();
        SegHeight = reader.ReadUInt16();
        RawSize = reader.ReadUInt32();
        DeflatedData = reader.ReadBytes();
    }
}
