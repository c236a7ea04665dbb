/*
 * Names the NPC to remove by its id alone, which is the only content on the wire.
 */
using GShared.Networking;

namespace GShared.Networking.Packets;

public sealed class NpcRemovePacket : IPacket
{
    public PacketId Id => PacketId.NpcRemove;

    public uint NpcId;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(NpcId);
    }

    public void Deserialize(PacketReader reader)
    {
        NpcId = reader.ReadUInt32();
    }
}
