namespace GShared.Networking.Packets;

/// <summary>A remote-control client's request to do something to an online player.</summary>
public enum RcAdminAction : byte
{
    /// <summary>Disconnect the player.</summary>
    Kick = 0,

    /// <summary>Warp the player to a level and position.</summary>
    Warp = 1,

    /// <summary>Set the player's visible chat bubble.</summary>
    SetChat = 2,

    /// <summary>Add a weapon to the player's loadout.</summary>
    GrantWeapon = 3,

    /// <summary>Strip a weapon from the player's loadout.</summary>
    RevokeWeapon = 4,
    
    /// <summary>
    /// Explicit values are the wire encoding; add new actions at the end rather than renumbering.
    /// </summary>
    Message = 5
}

/// <summary>What changed about a player in a remote-control player list update.</summary>
public enum RcPlayerUpdateKind : byte
{
    /// <summary>
    /// Explicit values are the wire encoding for the player list update.
    /// </summary>
    Join = 0,
    Leave = 1,
    Update = 2,
}
