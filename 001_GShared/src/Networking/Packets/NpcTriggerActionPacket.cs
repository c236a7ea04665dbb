/*
 * Carries an action name and a parameter string tied to a position rather than to an NPC id,
 * written as X, Y, Action, ParamsJson in that order. ParamsJson is passed through as a plain
 * string that neither method parses.
 */
using GShared.Networking;

namespace GShared.Networking.Packets;

public sealed class NpcTriggerActionPacket : IPacket
{
    public PacketId Id => PacketId.NpcTriggerAction;

    public float X;
    public float Y;
    public string Action = "";
    public string ParamsJson = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
        writer.WriteString(Action);
        writer.WriteString(ParamsJson);
    }

    public void Deserialize(PacketReader reader)
    {
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
        Action = reader.ReadString();
        ParamsJson = reader.ReadString();
    }
}
