/*
 * Defines the level request and its possible replies. The request carries a name plus cached hash
 * bytes. The data reply carries the name, tileset name, a 32-bit RawSize and a deflated payload.
 * The up-to-date reply repeats name and tileset with no data, and the not-found and reload
 * messages carry only a name. Every class reads its fields in the order it writes them.
 */
using System;

namespace GShared.Networking.Packets;

public sealed class LevelRequestPacket : IPacket
{
    public string Name = "";
    /// <summary>
    /// Defaults to an empty array, which is what gets sent when no cached hash is set.
    /// </summary>
    public byte[] CachedHash = Array.Empty<byte>();

    public PacketId Id => PacketId.LevelRequest;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteBytes(CachedHash);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        CachedHash = reader.ReadBytes();
    }
}

public sealed class LevelDataPacket : IPacket
{
    public string Name = "";
    public string TilesetName = "";
    public uint RawSize;
    public byte[] DeflatedData = Array.Empty<byte>();

    public PacketId Id => PacketId.LevelData;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(TilesetName);
        writer.WriteUInt32(RawSize);
        writer.WriteBytes(DeflatedData);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        TilesetName = reader.ReadString();
        RawSize = reader.ReadUInt32();
        DeflatedData = reader.ReadBytes();
    }
}

/// <summary>
/// Carries the tileset name alongside the level name but no level bytes.
/// </summary>
public sealed class LevelUpToDatePacket : IPacket
{
    public string Name = "";
    public string TilesetName = "";

    public PacketId Id => PacketId.LevelUpToDate;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(TilesetName);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        TilesetName = reader.ReadString();
    }
}

public sealed class LevelNotFoundPacket : IPacket
{
    public string Name = "";

    public PacketId Id => PacketId.LevelNotFound;

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);

    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

public sealed class LevelReloadPacket : IPacket
{
    public string Name = "";

    public PacketId Id => PacketId.LevelReload;

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);

    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}
