namespace GShared.Networking;

/// <summary>A typed message that knows how to write and read its own body.</summary>
public interface IPacket
{
    /// <summary>
    /// Serialize and Deserialize must read and write the same fields in the same order.
    /// </summary>
    PacketId Id { get; }
    void Serialize(PacketWriter writer);
    void Deserialize(PacketReader reader);
}
