/*
 * Sends a partial update of an NPC's properties: after the id, a bit mask says which fields
 * follow, and only those are written. Both methods test the flags in one fixed order, so each side
 * must keep that order or later fields are taken from the wrong bytes. Fields whose flag is clear
 * are not written, and Deserialize leaves them as they already were on the receiving object, so a
 * receiver can apply only the flagged values.
 */
using GShared.Networking;

namespace GShared.Networking.Packets;

public sealed class NpcPropsChangedPacket : IPacket
{
    public PacketId Id => PacketId.NpcPropsChanged;

    public uint NpcId;
    /// <summary>
    /// The mask travels as 16 bits, so only flags that fit in a ushort survive a round trip.
    /// </summary>
    public NpcPropMask Mask;

    public float X;
    public float Y;
    public string Image = "";
    public string Chat = "";
    public string Head = "";
    public string Body = "";
    public string Ani = "";
    public bool ShowCharacter;
    public float ShapeX;
    public float ShapeY;
    public float ShapeW;
    public float ShapeH;
    public GShared.Players.PlayerColors Colors = GShared.Players.PlayerColors.Default;
    /// <summary>
    /// Dir starts as Down and Blocking as true; a fresh packet keeps these values for any field its
    /// mask does not carry.
    /// </summary>
    public GShared.Players.Direction Dir = GShared.Players.Direction.Down;
    public bool Blocking = true;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(NpcId);
        writer.WriteUInt16((ushort)Mask);
        if (Mask.HasFlag(NpcPropMask.X)) writer.WriteSingle(X);
        if (Mask.HasFlag(NpcPropMask.Y)) writer.WriteSingle(Y);
        if (Mask.HasFlag(NpcPropMask.Image)) writer.WriteString(Image);
        if (Mask.HasFlag(NpcPropMask.Chat)) writer.WriteString(Chat);
        if (Mask.HasFlag(NpcPropMask.Head)) writer.WriteString(Head);
        if (Mask.HasFlag(NpcPropMask.Body)) writer.WriteString(Body);
        if (Mask.HasFlag(NpcPropMask.Ani)) writer.WriteString(Ani);
        if (Mask.HasFlag(NpcPropMask.ShowCharacter)) writer.WriteBool(ShowCharacter);
        // One Shape flag covers all four rectangle values, so the position and size of the shape
        // always travel together.
        if (Mask.HasFlag(NpcPropMask.Shape))
        {
            writer.WriteSingle(ShapeX);
            writer.WriteSingle(ShapeY);
            writer.WriteSingle(ShapeW);
            writer.WriteSingle(ShapeH);
        }
        if (Mask.HasFlag(NpcPropMask.Colors)) Colors.Write(writer);
        // The direction is sent as a single byte.
        if (Mask.HasFlag(NpcPropMask.Dir)) writer.WriteByte((byte)Dir);
        if (Mask.HasFlag(NpcPropMask.Blocking)) writer.WriteBool(Blocking);
    }

    public void Deserialize(PacketReader reader)
    {
        NpcId = reader.ReadUInt32();
        Mask = (NpcPropMask)reader.ReadUInt16();
        if (Mask.HasFlag(NpcPropMask.X)) X = reader.ReadSingle();
        if (Mask.HasFlag(NpcPropMask.Y)) Y = reader.ReadSingle();
        if (Mask.HasFlag(NpcPropMask.Image)) Image = reader.ReadString();
        if (Mask.HasFlag(NpcPropMask.Chat)) Chat = reader.ReadString();
        if (Mask.HasFlag(NpcPropMask.Head)) Head = reader.ReadString();
        if (Mask.HasFlag(NpcPropMask.Body)) Body = reader.ReadString();
        if (Mask.HasFlag(NpcPropMask.Ani)) Ani = reader.ReadString();
        if (Mask.HasFlag(NpcPropMask.ShowCharacter)) ShowCharacter = reader.ReadBool();
        if (Mask.HasFlag(NpcPropMask.Shape))
        {
            ShapeX = reader.ReadSingle();
            ShapeY = reader.ReadSingle();
            ShapeW = reader.ReadSingle();
            ShapeH = reader.ReadSingle();
        }
        if (Mask.HasFlag(NpcPropMask.Colors)) Colors = GShared.Players.PlayerColors.Read(reader);
        // Only the low two bits of the byte are kept, so any byte maps into 0 to 3; a received 6,
        // for example, becomes 6 & 3 = 2.
        if (Mask.HasFlag(NpcPropMask.Dir)) Dir = (GShared.Players.Direction)(reader.ReadByte() & 0x03);
        if (Mask.HasFlag(NpcPropMask.Blocking)) Blocking = reader.ReadBool();
    }
}
