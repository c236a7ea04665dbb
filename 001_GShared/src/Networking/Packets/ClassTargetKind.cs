namespace GShared.Networking.Packets;

/// <summary>What a class script governs: a weapon class or an NPC class.</summary>
public enum ClassTargetKind : byte
{
    /// <summary>
    /// Explicit values are the wire encoding for class targets.
    /// </summary>
    Weapon = 0,
    Npc = 1,
}
