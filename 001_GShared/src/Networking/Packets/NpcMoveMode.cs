/*
 * Byte-backed NPC move mode with the two values Replace and Enqueue.
 */
namespace GShared.Networking.Packets;

public enum NpcMoveMode : byte
{
    Replace = 0,
    Enqueue = 1,
}
