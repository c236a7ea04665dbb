/*
 * Describes one player to add: id, name, position, facing, chat, animation, head, body, nick and
 * colors. These fields are written and read in one fixed order with no optional parts, so every
 * field is always present on the wire. A change to the order in Serialize must be matched in
 * Deserialize.
 */
using GShared.Players;

namespace GShared.Networking.Packets;

public sealed class PlayerAddPacket : IPacket
{
    public PacketId Id => PacketId.PlayerAdd;

    public uint PlayerId;
    public string Name = "";
    public float X;
    public float Y;
    public Direction Direction;
    public string Chat = "";
    public string Ani = "";
    public string Head = "";
    public string Body = "";
    public string Nick = "";
    /// <summary>
    /// Colors starts as PlayerColors.Default and is written by its own Write method, which
    /// Deserialize pairs with PlayerColors.Read.
    /// </summary>
    public PlayerColors Colors = PlayerColors.Default;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(PlayerId);
        writer.WriteString(Name);
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
        writer.WriteByte((byte)Direction);
        writer.WriteString(Chat);
        writer.WriteString(Ani);
        writer.WriteString(Head);
        writer.WriteString(Body);
        writer.WriteString(Nick);
        Colors.Write(writer);
    }

    public void Deserialize(PacketReader reader)
    {
        PlayerId = reader.ReadUInt32();
        Name = reader.ReadString();
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
        // The direction byte is cast straight to Direction here, with no masking or range check.
        Direction = (Direction)reader.ReadByte();
        Chat = reader.ReadString();
        Ani = reader.ReadString();
        Head = reader.ReadString();
        Body = reader.ReadString();
        Nick = reader.ReadString();
        Colors = PlayerColors.Read(reader);
    }
}
