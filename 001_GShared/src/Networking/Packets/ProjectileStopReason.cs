namespace GShared.Networking.Packets;

/// <summary>Why a projectile stopped.</summary>
public enum ProjectileStopReason : byte
{
    /// <summary>
    /// Byte-sized and explicit so both sides decode stop reasons alike.
    /// </summary>
    Wall = 0,
    Expired = 1,
    HitNpc = 2,
    HitPlayer = 3,
    Destroyed = 4,
}
