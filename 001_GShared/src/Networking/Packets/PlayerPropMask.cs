namespace GShared.Networking.Packets;

/// <summary>
/// Which player attributes a <see cref="PlayerPropsPacket"/> carries; chat is a one-shot
/// <see cref="PlayerChatPacket"/>.
/// </summary>
[Flags]
public enum PlayerPropMask : byte
{
    /// <summary>
    /// Each set bit marks a field in the packet; this byte mask has room for three more bits.
    /// </summary>
    None = 0,
    Ani = 1 << 0,
    Head = 1 << 1,
    Body = 1 << 2,
    Nick = 1 << 3,
    Colors = 1 << 4,
}
