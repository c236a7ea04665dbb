namespace GShared.Networking.Packets;

/// <summary>What a peer says it is when it logs in.</summary>
public enum ClientType : byte
{
    /// <summary>A normal game client.</summary>
    Game = 0,

    /// <summary>
    /// The Remote Control client. The server still authenticates the account itself, so this is a declaration
    /// of intent, not a bypass.
    /// </summary>
    RC = 1,
}
