/*
 * Reports that an NPC's movement ended and where it ended, as the id followed by X and Y, read
 * back in the same order.
 */
using GShared.Networking;

namespace GShared.Networking.Packets;

public sealed class NpcMoveStopPacket : IPacket
{
    public PacketId Id => PacketId.NpcMoveStop;

    public uint NpcId;
    public float X;
    public float Y;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(NpcId);
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
    }

    public void Deserialize(PacketReader reader)
    {
        NpcId = reader.ReadUInt32();
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
    }
}
