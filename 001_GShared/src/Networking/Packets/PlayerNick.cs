namespace GShared.Networking.Packets;

/// <summary>
/// Display-nick hardening. A nick is plain text, sanitized with the same
/// ChatText rules as chat and capped in length. Empty is allowed.
/// </summary>
public static class PlayerNick
{
    public const int MaxLength = 40;

    public static string Sanitize(string nick)
    {
        string s = ChatText.Sanitize(nick);
        // Cut to 40 characters, then trailing spaces are trimmed, so the result can be shorter
        // than 40.
        return s.Length > MaxLength ? s.Substring(0, MaxLength).TrimEnd() : s;
    }
}
