/*
 * Defines messages for named flags whose values travel as JSON text: a scoped player-flag update,
 * a server-flag update, a snapshot holding three JSON documents, and a set request for a player
 * flag. Each class writes its fields and reads them back in the same order.
 */
namespace GShared.Networking.Packets;

public sealed class PlayerFlagPacket : IPacket
{
    /// <summary>
    /// Scope values for PlayerFlagPacket: 0 for the plain client scope and 1 for the R variant.
    /// </summary>
    public const byte ScopeClient = 0;
    public const byte ScopeClientR = 1;

    /// <summary>
    /// Sent as one byte. Deserialize accepts any byte value, not only the two constants above.
    /// </summary>
    public byte Scope;
    public string Name = "";
    public string ValueJson = "";

    public PacketId Id => PacketId.PlayerFlag;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteByte(Scope);
        writer.WriteString(Name);
        writer.WriteString(ValueJson);
    }

    public void Deserialize(PacketReader reader)
    {
        Scope = reader.ReadByte();
        Name = reader.ReadString();
        ValueJson = reader.ReadString();
    }
}

public sealed class ServerFlagPacket : IPacket
{
    public string Name = "";
    public string ValueJson = "";

    public PacketId Id => PacketId.ServerFlag;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(ValueJson);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        ValueJson = reader.ReadString();
    }
}

public sealed class FlagSnapshotPacket : IPacket
{
    /// <summary>
    /// Each document defaults to "{}", so an unset snapshot sends three empty JSON objects, always
    /// in the order ClientJson, ClientRJson, ServerRJson.
    /// </summary>
    public string ClientJson = "{}";
    public string ClientRJson = "{}";
    public string ServerRJson = "{}";

    public PacketId Id => PacketId.FlagSnapshot;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(ClientJson);
        writer.WriteString(ClientRJson);
        writer.WriteString(ServerRJson);
    }

    public void Deserialize(PacketReader reader)
    {
        ClientJson = reader.ReadString();
        ClientRJson = reader.ReadString();
        ServerRJson = reader.ReadString();
    }
}

public sealed class SetPlayerFlagPacket : IPacket
{
    public string Name = "";
    public string ValueJson = "";

    public PacketId Id => PacketId.SetPlayerFlag;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(ValueJson);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        ValueJson = reader.ReadString();
    }
}
