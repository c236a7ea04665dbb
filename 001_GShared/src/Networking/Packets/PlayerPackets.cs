using GShared.Players;

namespace GShared.Networking.Packets;

/// <summary>
/// Carries only the id of the player to remove.
/// </summary>
public sealed class PlayerRemovePacket : IPacket
{
    public PacketId Id => PacketId.PlayerRemove;

    public uint PlayerId;

    public void Serialize(PacketWriter writer) => writer.WriteUInt32(PlayerId);
    public void Deserialize(PacketReader reader) => PlayerId = reader.ReadUInt32();
}

/// <summary>
/// Another player's move: PlayerMovePacket's fields behind the id of the player who moved.
/// </summary>
public sealed class PlayerMovedPacket : IPacket
{
    public PacketId Id => PacketId.PlayerMoved;

    public uint PlayerId;
    public float X;
    public float Y;
    public Direction Direction;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(PlayerId);
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
        writer.WriteByte((byte)Direction);
    }

    public void Deserialize(PacketReader reader)
    {
        PlayerId = reader.ReadUInt32();
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
        Direction = (Direction)reader.ReadByte();
    }
}

/// <summary>
/// The level a player enters and the position it enters at.
/// </summary>
public sealed class PlayerEnterLevelPacket : IPacket
{
    public PacketId Id => PacketId.PlayerEnterLevel;

    public string LevelName = "";
    public float X;
    public float Y;

    public void Serialize(PacketWriter writer) { writer.WriteString(LevelName); writer.WriteSingle(X); writer.WriteSingle(Y); }
    public void Deserialize(PacketReader reader) { LevelName = reader.ReadString(); X = reader.ReadSingle(); Y = reader.ReadSingle(); }
}

/// <summary>
/// Moves a player to a level and position; the same layout as PlayerEnterLevelPacket.
/// </summary>
public sealed class PlayerWarpPacket : IPacket
{
    public PacketId Id => PacketId.PlayerWarp;

    public string LevelName = "";
    public float X;
    public float Y;

    public void Serialize(PacketWriter writer) { writer.WriteString(LevelName); writer.WriteSingle(X); writer.WriteSingle(Y); }
    public void Deserialize(PacketReader reader) { LevelName = reader.ReadString(); X = reader.ReadSingle(); Y = reader.ReadSingle(); }
}

/// <summary>
/// Partial update of the sender's own look. Only properties whose bit is set in Mask are on the
/// wire, in bit order.
/// </summary>
public sealed class PlayerPropsPacket : IPacket
{
    public PacketId Id => PacketId.PlayerProps;

    public PlayerPropMask Mask;
    public string Ani = "";
    public string Head = "";
    public string Body = "";
    public string Nick = "";
    public PlayerColors Colors = PlayerColors.Default;

    public void Serialize(PacketWriter writer)
    {
        // The mask goes first because the reader needs it to know which fields follow.
        writer.WriteByte((byte)Mask);
        if (Mask.HasFlag(PlayerPropMask.Ani)) writer.WriteString(Ani);
        if (Mask.HasFlag(PlayerPropMask.Head)) writer.WriteString(Head);
        if (Mask.HasFlag(PlayerPropMask.Body)) writer.WriteString(Body);
        if (Mask.HasFlag(PlayerPropMask.Nick)) writer.WriteString(Nick);
        if (Mask.HasFlag(PlayerPropMask.Colors)) Colors.Write(writer);
    }

    /// <summary>
    /// Fields whose bit is clear are not read and keep whatever value this instance already holds.
    /// </summary>
    public void Deserialize(PacketReader reader)
    {
        Mask = (PlayerPropMask)reader.ReadByte();
        if (Mask.HasFlag(PlayerPropMask.Ani)) Ani = reader.ReadString();
        if (Mask.HasFlag(PlayerPropMask.Head)) Head = reader.ReadString();
        if (Mask.HasFlag(PlayerPropMask.Body)) Body = reader.ReadString();
        if (Mask.HasFlag(PlayerPropMask.Nick)) Nick = reader.ReadString();
        if (Mask.HasFlag(PlayerPropMask.Colors)) Colors = PlayerColors.Read(reader);
    }
}

/// <summary>
/// Another player's look changed: the player id, then the masked fields of a PlayerPropsPacket.
/// </summary>
public sealed class PlayerPropsChangedPacket : IPacket
{
    public PacketId Id => PacketId.PlayerPropsChanged;

    public uint PlayerId;
    public PlayerPropsPacket Props = new();

    public void Serialize(PacketWriter writer) { writer.WriteUInt32(PlayerId); Props.Serialize(writer); }
    public void Deserialize(PacketReader reader) { PlayerId = reader.ReadUInt32(); Props.Deserialize(reader); }
}
