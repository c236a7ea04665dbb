namespace GShared.Networking.Packets;

/// <summary>Which NPC attributes a <see cref="NpcPropsChangedPacket"/> carries.</summary>
[Flags]
public enum NpcPropMask : ushort
{
    /// <summary>
    /// Each set bit tells the reader one more field is present, so bits must not be renumbered.
    /// </summary>
    None = 0,
    X = 1 << 0,
    Y = 1 << 1,
    Image = 1 << 2,
    Chat = 1 << 3,
    Head = 1 << 4,
    Body = 1 << 5,
    Ani = 1 << 6,
    ShowCharacter = 1 << 7,
    Shape = 1 << 8,
    /// <summary>
    /// Bits 12 to 15 remain free in this ushort mask.
    /// </summary>
    Colors = 1 << 9,

    /// <summary>Current facing.</summary>
    Dir = 1 << 10,

    /// <summary>Whether the NPC blocks player movement.</summary>
    Blocking = 1 << 11,
}
