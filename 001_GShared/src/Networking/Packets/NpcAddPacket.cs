/*
 * Carries the full description of one NPC as a fixed-order binary record: id, level name,
 * position, appearance strings, colors, three flags, an optional shape rectangle, a script string
 * and a list of class names. The format has no field tags, so Serialize and Deserialize must write
 * and read fields in exactly the same order. Changing one side alone shifts every later field onto
 * the wrong bytes. The only optional part is the shape, which HasShape switches on.
 */
using GShared.Networking;

namespace GShared.Networking.Packets;

public sealed class NpcAddPacket : IPacket
{
    public PacketId Id => PacketId.NpcAdd;

    public uint NpcId;
    public string LevelName = "";
    public float X;
    public float Y;
    public string Image = "";
    public string Chat = "";
    public string Head = "";
    public string Body = "";
    public string Ani = "";
    public GShared.Players.PlayerColors Colors = GShared.Players.PlayerColors.Default;
    public bool ShowCharacter;
    /// <summary>
    /// Blocking starts as true, so a packet built without setting it describes a blocking NPC.
    /// </summary>
    public bool Blocking = true;
    public bool HasShape;
    public float ShapeX;
    public float ShapeY;
    public float ShapeW;
    public float ShapeH;
    public string ClientJs = "";
    public System.Collections.Generic.List<string> JoinedClasses = new();

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(NpcId);
        writer.WriteString(LevelName);
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
        writer.WriteString(Image);
        writer.WriteString(Chat);
        writer.WriteString(Head);
        writer.WriteString(Body);
        writer.WriteString(Ani);
        Colors.Write(writer);
        writer.WriteBool(ShowCharacter);
        writer.WriteBool(Blocking);
        // HasShape is written before the rectangle because Deserialize reads this flag to decide
        // whether the four shape floats follow at all.
        writer.WriteBool(HasShape);
        if (HasShape)
        {
            writer.WriteSingle(ShapeX);
            writer.WriteSingle(ShapeY);
            writer.WriteSingle(ShapeW);
            writer.WriteSingle(ShapeH);
        }
        writer.WriteString(ClientJs);
        // The name count goes out as a 16-bit value ahead of the names, and Deserialize reads it
        // back to know how many strings to consume.
        writer.WriteUInt16((ushort)JoinedClasses.Count);
        foreach (var cls in JoinedClasses) writer.WriteString(cls);
    }

    public void Deserialize(PacketReader reader)
    {
        NpcId = reader.ReadUInt32();
        LevelName = reader.ReadString();
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
        Image = reader.ReadString();
        Chat = reader.ReadString();
        Head = reader.ReadString();
        Body = reader.ReadString();
        Ani = reader.ReadString();
        Colors = GShared.Players.PlayerColors.Read(reader);
        ShowCharacter = reader.ReadBool();
        Blocking = reader.ReadBool();
        HasShape = reader.ReadBool();
        if (HasShape)
        {
            ShapeX = reader.ReadSingle();
            ShapeY = reader.ReadSingle();
            ShapeW = reader.ReadSingle();
            ShapeH = reader.ReadSingle();
        }
        ClientJs = reader.ReadString();
        int joinedCount = reader.ReadUInt16();
        // The list is replaced with a new one sized to the count instead of appended to, so
        // calling Deserialize again on the same object does not pile up old names.
        JoinedClasses = new System.Collections.Generic.List<string>(joinedCount);
        for (int i = 0; i < joinedCount; i++) JoinedClasses.Add(reader.ReadString());
    }
}
