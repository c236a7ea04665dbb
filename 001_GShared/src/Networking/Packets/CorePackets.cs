/*
 * Each class here pairs a fixed PacketId with a body that Serialize writes field by field through
 * PacketWriter and Deserialize reads back in exactly the same order through PacketReader. No
 * lengths or tags are stored per field, so the write order is the wire format, and changing one
 * side without the other shifts every following field. Ping and Pong share one layout, a single
 * Int64, and UpdateLevelPacket has an empty body. The weapon packets reuse the name, hash-bytes
 * and flags-byte shape, and the trigger packets carry their parameters as a JSON string.
 */
using System.Collections.Generic;

namespace GShared.Networking.Packets;

public sealed class PingPacket : IPacket
{
    /// <summary>
    /// Written and read as a signed 64-bit value. Nothing here interprets it; it is just the Ping
    /// payload.
    /// </summary>
    public long Timestamp;
    public PacketId Id => PacketId.Ping;

    public void Serialize(PacketWriter writer) => writer.WriteInt64(Timestamp);
    public void Deserialize(PacketReader reader) => Timestamp = reader.ReadInt64();
}

public sealed class PongPacket : IPacket
{
    public long Timestamp;
    public PacketId Id => PacketId.Pong;

    public void Serialize(PacketWriter writer) => writer.WriteInt64(Timestamp);
    public void Deserialize(PacketReader reader) => Timestamp = reader.ReadInt64();
}

public sealed class DisconnectPacket : IPacket
{
    public string Reason = "";
    public PacketId Id => PacketId.Disconnect;

    public void Serialize(PacketWriter writer) => writer.WriteString(Reason);
    public void Deserialize(PacketReader reader) => Reason = reader.ReadString();
}

public sealed class PaintTilePacket : IPacket
{
    public string LevelName = "";
    public byte Layer;
    /// <summary>
    /// Both are unsigned 16-bit, so each tile coordinate is limited to 0..65535.
    /// </summary>
    public ushort X, Y;
    public ushort TileId;
    public PacketId Id => PacketId.PaintTile;

    /// <summary>
    /// Body is the level name string, then 7 fixed bytes: layer (1), X (2), Y (2), TileId (2).
    /// Deserialize below must keep this order.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(LevelName);
        writer.WriteByte(Layer);
        writer.WriteUInt16(X);
        writer.WriteUInt16(Y);
        writer.WriteUInt16(TileId);
    }

    public void Deserialize(PacketReader reader)
    {
        LevelName = reader.ReadString();
        Layer = reader.ReadByte();
        X = reader.ReadUInt16();
        Y = reader.ReadUInt16();
        TileId = reader.ReadUInt16();
    }
}

/// <summary>
/// Both methods are empty, so this packet is its id alone with a zero-length body.
/// </summary>
public sealed class UpdateLevelPacket : IPacket
{
    public PacketId Id => PacketId.UpdateLevel;
    public void Serialize(PacketWriter writer) { }
    public void Deserialize(PacketReader reader) { }
}

public sealed class TriggerServerPacket : IPacket
{
    /// <summary>
    /// ParamsJson defaults to "[]", so a packet whose parameters were never set still sends an
    /// empty JSON array rather than an empty string.
    /// </summary>
    public string ScriptType = "", Name = "", ParamsJson = "[]";
    public PacketId Id => PacketId.TriggerServer;

    public void Serialize(PacketWriter writer) { writer.WriteString(ScriptType); writer.WriteString(Name); writer.WriteString(ParamsJson); }
    public void Deserialize(PacketReader reader) { ScriptType = reader.ReadString(); Name = reader.ReadString(); ParamsJson = reader.ReadString(); }
}

public sealed class TriggerClientPacket : IPacket
{
    public string ScriptType = "", Name = "", ParamsJson = "[]";
    public PacketId Id => PacketId.TriggerClient;

    public void Serialize(PacketWriter writer) { writer.WriteString(ScriptType); writer.WriteString(Name); writer.WriteString(ParamsJson); }
    public void Deserialize(PacketReader reader) { ScriptType = reader.ReadString(); Name = reader.ReadString(); ParamsJson = reader.ReadString(); }
}

public sealed class WeaponListPacket : IPacket
{
    public List<(string Name, byte[] Hash, WeaponFlags Flags)> Weapons = new();
    public PacketId Id => PacketId.WeaponList;

    public void Serialize(PacketWriter writer)
    {
        // Entry count is a 16-bit prefix. Each entry is then the name string, the hash through
        // WriteBytes, and the flags narrowed to one byte.
        writer.WriteUInt16((ushort)Weapons.Count);
        foreach (var (name, hash, flags) in Weapons)
        {
            writer.WriteString(name);
            writer.WriteBytes(hash);
            writer.WriteByte((byte)flags);
        }
    }

    public void Deserialize(PacketReader reader)
    {
        // Count comes from a UInt16, so the list is presized to at most 65535 entries.
        int count = reader.ReadUInt16();
        Weapons = new List<(string, byte[], WeaponFlags)>(count);
        for (int i = 0; i < count; i++)
        {
            var name = reader.ReadString();
            var hash = reader.ReadBytes();
            // The byte is cast straight back to WeaponFlags without a check, so any bit pattern is
            // kept as-is.
            var flags = (WeaponFlags)reader.ReadByte();
            Weapons.Add((name, hash, flags));
        }
    }
}

public sealed class WeaponRequestPacket : IPacket
{
    public string Name = "";
    public PacketId Id => PacketId.WeaponRequest;

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

public sealed class WeaponScriptPacket : IPacket
{
    public string Name = "";
    public byte[] Hash = System.Array.Empty<byte>();
    public string Js = "";
    public WeaponFlags Flags;
    public PacketId Id => PacketId.WeaponScript;

    /// <summary>
    /// Same fields as WeaponAddPacket plus the script text. Js sits between the hash and the flags,
    /// so the flags byte is last here too.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteBytes(Hash);
        writer.WriteString(Js);
        writer.WriteByte((byte)Flags);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        Hash = reader.ReadBytes();
        Js = reader.ReadString();
        Flags = (WeaponFlags)reader.ReadByte();
    }
}

public sealed class WeaponNotFoundPacket : IPacket
{
    public string Name = "";
    public PacketId Id => PacketId.WeaponNotFound;

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

/// <summary>
/// Carries the same name, hash and flags as one WeaponListPacket entry, but as a standalone packet.
/// </summary>
public sealed class WeaponAddPacket : IPacket
{
    public string Name = "";
    public byte[] Hash = System.Array.Empty<byte>();
    public WeaponFlags Flags;
    public PacketId Id => PacketId.WeaponAdd;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteBytes(Hash);
        writer.WriteByte((byte)Flags);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        Hash = reader.ReadBytes();
        Flags = (WeaponFlags)reader.ReadByte();
    }
}

public sealed class WeaponRemovePacket : IPacket
{
    public string Name = "";
    public PacketId Id => PacketId.WeaponRemove;

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}
