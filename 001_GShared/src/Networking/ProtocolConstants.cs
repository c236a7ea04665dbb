namespace GShared.Networking;

public static class ProtocolConstants
{
    /// <summary>
    /// The byte order of these four bytes on the wire depends on how the writer stores a uint.
    /// </summary>
    public const uint Magic = 0x4752414C; // "GRAL"
    public const ushort Version = 5;
    public const int DefaultPort = 14900;

    /// <summary>Default port the login logic runs on.</summary>
    public const int DefaultLoginPort = 14901;

    /// <summary>Hard cap on a single frame body to prevent a hostile peer from forcing a large allocation.</summary>
    public const int MaxFrameSize = 1024 * 1024;

    /// <summary>Chunk size used when streaming asset files (0x10000).</summary>
    public const int AssetChunkSize = 64 * 1024;
}
