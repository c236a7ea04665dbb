namespace GShared.Networking.Packets;

/// <summary>
/// A projectile launched on a level from X, Y with velocity Dx, Dy, drawn with Image.
/// </summary>
public sealed class ProjectileAddPacket : IPacket
{
    public PacketId Id => PacketId.ProjectileAdd;

    public uint ProjectileId;
    public string LevelName = "";
    public float X;
    public float Y;
    public float Dx;
    public float Dy;
    public string Image = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(ProjectileId);
        writer.WriteString(LevelName);
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
        writer.WriteSingle(Dx);
        writer.WriteSingle(Dy);
        writer.WriteString(Image);
    }

    public void Deserialize(PacketReader reader)
    {
        ProjectileId = reader.ReadUInt32();
        LevelName = reader.ReadString();
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
        Dx = reader.ReadSingle();
        Dy = reader.ReadSingle();
        Image = reader.ReadString();
    }
}

/// <summary>
/// Carries the projectile id, why it stopped (one byte), then its final X and Y.
/// </summary>
public sealed class ProjectileStopPacket : IPacket
{
    public PacketId Id => PacketId.ProjectileStop;

    public uint ProjectileId;
    public ProjectileStopReason Reason;
    public float X;
    public float Y;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(ProjectileId);
        writer.WriteByte((byte)Reason);
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
    }

    public void Deserialize(PacketReader reader)
    {
        ProjectileId = reader.ReadUInt32();
        Reason = (ProjectileStopReason)reader.ReadByte();
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
    }
}
