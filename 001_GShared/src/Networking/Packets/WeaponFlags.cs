namespace GShared.Networking.Packets;

/// <summary>Weapon flag bit values.</summary>
[Flags]
public enum WeaponFlags : byte
{
    /// <summary>
    /// Bits combine; a weapon can be both privileged and persistent.
    /// </summary>
    None = 0,

    /// <summary>The server drives it.</summary>
    Privileged = 0x01,

    /// <summary>Kept across level changes.</summary>
    Persistent = 0x02,
}
