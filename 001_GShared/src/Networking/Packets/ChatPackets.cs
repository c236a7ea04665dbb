namespace GShared.Networking.Packets;

public sealed class PlayerChatPacket : IPacket
{
    public PacketId Id => PacketId.PlayerChat;
    public string Text = "";
    public uint PlayerId;

    public void Serialize(PacketWriter writer)
    {
        // PlayerId is written before Text on the wire, the opposite of field declaration order.
        writer.WriteUInt32(PlayerId);
        writer.WriteString(Text);
    }

    public void Deserialize(PacketReader reader)
    {
        PlayerId = reader.ReadUInt32();
        Text = reader.ReadString();
    }
}

/// <summary>
/// Trims a chat line and replaces control characters so one player cannot forge
/// line breaks or draw invisible text into other players' chat.
/// </summary>
public static class ChatText
{
    public const int MaxLength = 200;

    /// <summary>Bubble seconds seeded when a player stops acting.</summary>
    public const float LingerSecondsAfterMove = 5f;

    public static string Sanitize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";

        var builder = new System.Text.StringBuilder(Math.Min(text.Length, MaxLength));
        foreach (var ch in text)
        {
            // Stops at MaxLength before trimming, so the result can be shorter than 200 once
            // leading or trailing spaces are removed.
            if (builder.Length == MaxLength) break;
            // Control characters become spaces instead of being removed, so word boundaries
            // survive; a string made only of them sanitizes to empty.
            builder.Append(char.IsControl(ch) ? ' ' : ch);
        }
        return builder.ToString().Trim();
    }
}

public sealed class ChatMessagePacket : IPacket
{
    public PacketId Id => PacketId.ChatMessage;
    public string PlayerName = "";
    public string Text = "";

    public void Serialize(PacketWriter writer) { writer.WriteString(PlayerName); writer.WriteString(Text); }
    public void Deserialize(PacketReader reader) { PlayerName = reader.ReadString(); Text = reader.ReadString(); }
}
