/*
 * Sends a touch position as two floats, X then Y, through WriteSingle and reads them back in that
 * same order.
 */
namespace GShared.Networking.Packets;

public sealed class LinkTouchPacket : IPacket
{
    public float X;
    public float Y;

    public PacketId Id => PacketId.LinkTouch;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
    }

    public void Deserialize(PacketReader reader)
    {
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
    }
}
