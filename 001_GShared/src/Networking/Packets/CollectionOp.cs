namespace GShared.Networking.Packets;

/// <summary>
/// One operation of a <see cref="CollectionDeltaPacket"/> batch, carried as typed data.
/// <see cref="KindUpsert"/> and <see cref="KindPatch"/> carry the resulting record in <see cref="Json"/>;
/// <see cref="KindRemove"/> names a key whose record is gone.
/// </summary>
public struct CollectionOp
{
    /// <summary>
    /// Kind decides which fields hold meaning; for remove only Key is meaningful.
    /// </summary>
    public const byte KindUpsert = 0;
    public const byte KindPatch = 1;
    public const byte KindRemove = 2;

    public byte Kind;
    public string Key;
    public string Json;
}
