/*
 * Defines the login request and response wire layouts. Each Deserialize reads the fields in
 * exactly the order its Serialize writes them, so adding or reordering a field must be done on
 * both sides together.
 */
namespace GShared.Networking.Packets;

public sealed class LoginRequestPacket : IPacket
{
    public PacketId Id => PacketId.LoginRequest;
    public ClientType ClientType;
    public string Account = "";
    public string Password = "";
    public string Token = "";

    public void Serialize(PacketWriter writer)
    {
        // The client type goes first as one byte, so ClientType values must fit in a byte. On read
        // it is cast back without a range check.
        writer.WriteByte((byte)ClientType);
        writer.WriteString(Account);
        writer.WriteString(Password);
        writer.WriteString(Token);
    }

    public void Deserialize(PacketReader reader)
    {
        ClientType = (ClientType)reader.ReadByte();
        Account = reader.ReadString();
        Password = reader.ReadString();
        Token = reader.ReadString();
    }
}

public sealed class LoginResponsePacket : IPacket
{
    public PacketId Id => PacketId.LoginResponse;
    public bool Success;
    public string Message = "";
    public uint PlayerId;
    /// <summary>
    /// SessionRejected is sent as its own flag, separate from Success, so a reader gets both values
    /// independently.
    /// </summary>
    public bool SessionRejected;
    public string StartLevel = "";
    public float StartX;
    public float StartY;
    public byte StartDirection;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteBool(Success);
        writer.WriteString(Message);
        writer.WriteUInt32(PlayerId);
        writer.WriteBool(SessionRejected);
        writer.WriteString(StartLevel);
        // The start position is sent as two 32-bit floats, followed by the direction as a single
        // byte.
        writer.WriteSingle(StartX);
        writer.WriteSingle(StartY);
        writer.WriteByte(StartDirection);
    }

    public void Deserialize(PacketReader reader)
    {
        Success = reader.ReadBool();
        Message = reader.ReadString();
        PlayerId = reader.ReadUInt32();
        SessionRejected = reader.ReadBool();
        StartLevel = reader.ReadString();
        StartX = reader.ReadSingle();
        StartY = reader.ReadSingle();
        StartDirection = reader.ReadByte();
    }
}
