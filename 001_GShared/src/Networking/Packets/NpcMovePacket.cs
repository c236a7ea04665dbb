/*
 * Encodes one NPC move command: which NPC, a mode, a target position, a duration and option flags,
 * with both enums sent as a single byte.
 */
using GShared.Networking;
using GShared.Npcs;

namespace GShared.Networking.Packets;

public sealed class NpcMovePacket : IPacket
{
    public PacketId Id => PacketId.NpcMove;

    public uint NpcId;
    public NpcMoveMode Mode;
    public float ToX;
    public float ToY;
    public float Duration;
    public NpcMoveOptions Options;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(NpcId);
        // Mode and Options are narrowed to one byte each here, and Deserialize casts those bytes
        // straight back to the enum types without checking them.
        writer.WriteByte((byte)Mode);
        writer.WriteSingle(ToX);
        writer.WriteSingle(ToY);
        writer.WriteSingle(Duration);
        writer.WriteByte((byte)Options);
    }

    public void Deserialize(PacketReader reader)
    {
        NpcId = reader.ReadUInt32();
        Mode = (NpcMoveMode)reader.ReadByte();
        ToX = reader.ReadSingle();
        ToY = reader.ReadSingle();
        Duration = reader.ReadSingle();
        Options = (NpcMoveOptions)reader.ReadByte();
    }
}
