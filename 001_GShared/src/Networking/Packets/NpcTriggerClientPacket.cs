/*
 * Carries a named action and its parameter string for one NPC, chosen by id. ParamsJson travels as
 * an opaque string that neither method parses, and the three fields are read back in the order
 * they were written.
 */
using GShared.Networking;

namespace GShared.Networking.Packets;

public sealed class NpcTriggerClientPacket : IPacket
{
    public PacketId Id => PacketId.NpcTriggerClient;

    public uint NpcId;
    public string Action = "";
    public string ParamsJson = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(NpcId);
        writer.WriteString(Action);
        writer.WriteString(ParamsJson);
    }

    public void Deserialize(PacketReader reader)
    {
        NpcId = reader.ReadUInt32();
        Action = reader.ReadString();
        ParamsJson = reader.ReadString();
    }
}
