/*
 * Sends a player's position and facing as X, Y and a one-byte direction. It carries no player id,
 * only these three values.
 */
using GShared.Networking;
using GShared.Players;

namespace GShared.Networking.Packets;

public sealed class PlayerMovePacket : IPacket
{
    public PacketId Id => PacketId.PlayerMove;

    public float X;
    public float Y;
    public Direction Direction;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
        writer.WriteByte((byte)Direction);
    }

    public void Deserialize(PacketReader reader)
    {
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
        Direction = (Direction)reader.ReadByte();
    }
}
