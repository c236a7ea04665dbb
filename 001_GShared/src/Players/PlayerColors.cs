using GShared.Networking;

namespace GShared.Players;

/// <summary>
/// The player's five colour slots (skin, coat, sleeves, shoes, belt), one byte each on the wire
/// in that order.
/// </summary>
public readonly record struct PlayerColors(byte Skin, byte Coat, byte Sleeves, byte Shoes, byte Belt)
{
    /// <summary>Colour 0 in every slot.</summary>
    public static readonly PlayerColors Default = new(0, 0, 0, 0, 0);

    public void Write(PacketWriter writer)
    {
        writer.WriteByte(Skin);
        writer.WriteByte(Coat);
        writer.WriteByte(Sleeves);
        writer.WriteByte(Shoes);
        writer.WriteByte(Belt);
    }

    public static PlayerColors Read(PacketReader reader) =>
        new(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
}
