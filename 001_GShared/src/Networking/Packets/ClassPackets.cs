/*
 * Defines the packets for listing classes by name and hash, requesting one class by name,
 * returning its script text with its hash, and reporting a missing class. Join and leave packets
 * name a class and a target, which is either a weapon by name or an NPC by id. For join and leave,
 * the kind byte decides which of the two target fields is on the wire, so it must be written and
 * read first.
 */
namespace GShared.Networking.Packets;

public sealed class ClassListPacket : IPacket
{
    public PacketId Id => PacketId.ClassList;
    public List<(string Name, byte[] Hash)> Classes = [];

    public void Serialize(PacketWriter writer)
    {
        // The count is written as a 16-bit value and must stay paired with the ReadUInt16 in
        // Deserialize.
        writer.WriteUInt16((ushort)Classes.Count);
        foreach (var (name, hash) in Classes)
        {
            writer.WriteString(name);
            writer.WriteBytes(hash);
        }
    }

    public void Deserialize(PacketReader reader)
    {
        var count = reader.ReadUInt16();
        // The count comes from a UInt16, so the preallocated capacity is at most 65535 and needs
        // no extra cap.
        Classes = new List<(string, byte[])>(count);
        for (var i = 0; i < count; i++)
            Classes.Add((reader.ReadString(), reader.ReadBytes()));
    }
}

public sealed class ClassRequestPacket : IPacket
{
    public PacketId Id => PacketId.ClassRequest;
    public string Name = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

public sealed class ClassScriptPacket : IPacket
{
    public PacketId Id => PacketId.ClassScript;
    public string Name = "";
    public byte[] Hash = [];
    public string Js = "";

    public void Serialize(PacketWriter writer) { writer.WriteString(Name); writer.WriteBytes(Hash); writer.WriteString(Js); }
    public void Deserialize(PacketReader reader) { Name = reader.ReadString(); Hash = reader.ReadBytes(); Js = reader.ReadString(); }
}

public sealed class ClassNotFoundPacket : IPacket
{
    public PacketId Id => PacketId.ClassNotFound;
    public string Name = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

public sealed class ClassJoinPacket : IPacket
{
    public PacketId Id => PacketId.ClassJoin;
    public ClassTargetKind TargetKind;
    public string WeaponName = "";
    public uint NpcId;
    public string ClassName = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteByte((byte)TargetKind);
        // Only one target field is sent: a Weapon kind writes WeaponName as a string, and any
        // other kind writes NpcId as a UInt32. For example, Weapon with class "x" writes a byte,
        // the weapon string, then "x".
        if (TargetKind == ClassTargetKind.Weapon)
            writer.WriteString(WeaponName);
        else
            writer.WriteUInt32(NpcId);
        writer.WriteString(ClassName);
    }

    public void Deserialize(PacketReader reader)
    {
        // The kind byte must be read before anything else because it decides whether a string or a
        // UInt32 follows. The field that is not sent keeps whatever value the instance already
        // had.
        TargetKind = (ClassTargetKind)reader.ReadByte();
        if (TargetKind == ClassTargetKind.Weapon)
            WeaponName = reader.ReadString();
        else
            NpcId = reader.ReadUInt32();
        ClassName = reader.ReadString();
    }
}

/// <summary>
/// Uses the same layout and the same conditional target field as ClassJoinPacket, so a change to
/// one must be mirrored in the other.
/// </summary>
public sealed class ClassLeavePacket : IPacket
{
    public PacketId Id => PacketId.ClassLeave;
    public ClassTargetKind TargetKind;
    public string WeaponName = "";
    public uint NpcId;
    public string ClassName = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteByte((byte)TargetKind);
        if (TargetKind == ClassTargetKind.Weapon)
            writer.WriteString(WeaponName);
        else
            writer.WriteUInt32(NpcId);
        writer.WriteString(ClassName);
    }

    public void Deserialize(PacketReader reader)
    {
        TargetKind = (ClassTargetKind)reader.ReadByte();
        if (TargetKind == ClassTargetKind.Weapon)
            WeaponName = reader.ReadString();
        else
            NpcId = reader.ReadUInt32();
        ClassName = reader.ReadString();
    }
}
