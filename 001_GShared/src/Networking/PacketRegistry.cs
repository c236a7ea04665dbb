/*
 * Maps each wire packet id to a factory that builds an empty packet of that type, and converts
 * between packet objects and byte payloads. A static constructor fills the table once, when the
 * class is first touched, and after that the table is only read. Serialize writes the id as a
 * 16-bit prefix and lets the packet write its own body through a PacketWriter. Deserialize reads
 * that prefix, builds a blank packet through Create and lets it read its body back, so both ends
 * must agree on the same id list and field order.
 */
using GShared.Networking.Packets;

namespace GShared.Networking;

public static class PacketRegistry
{
    /// <summary>
    /// Keyed by the id each packet instance reports, not by its type, and each factory returns a
    /// new instance per call, so callers of Create never share an object.
    /// </summary>
    private static readonly Dictionary<PacketId, Func<IPacket>> Factories = new();

    /// <summary>
    /// A packet type needs a line here, or Create and Deserialize return null for its id. The order
    /// of the calls does not matter, but two types reporting the same id make Register throw, and
    /// an exception in a static constructor leaves the class unusable, with every later access
    /// throwing TypeInitializationException.
    /// </summary>
    static PacketRegistry()
    {
        Register(() => new PingPacket());
        Register(() => new PongPacket());
        Register(() => new DisconnectPacket());
        Register(() => new LoginRequestPacket());
        Register(() => new LoginResponsePacket());
        Register(() => new ChatMessagePacket());
        Register(() => new PlayerChatPacket());
        Register(() => new PlayerMovePacket());
        Register(() => new PlayerAddPacket());
        Register(() => new PlayerRemovePacket());
        Register(() => new PlayerMovedPacket());
        Register(() => new PlayerEnterLevelPacket());
        Register(() => new PlayerWarpPacket());
        Register(() => new PlayerPropsPacket());
        Register(() => new PlayerPropsChangedPacket());
        Register(() => new AssetRequestPacket());
        Register(() => new AssetBeginPacket());
        Register(() => new AssetChunkPacket());
        Register(() => new AssetCompletePacket());
        Register(() => new AssetNotFoundPacket());
        Register(() => new AssetUpToDatePacket());
        Register(() => new DefaultAssetManifestPacket());
        Register(() => new LevelRequestPacket());
        Register(() => new LevelDataPacket());
        Register(() => new LevelNotFoundPacket());
        Register(() => new LevelUpToDatePacket());
        Register(() => new PaintTilePacket());
        Register(() => new UpdateLevelPacket());
        Register(() => new LevelReloadPacket());
        Register(() => new LinkTouchPacket());
        Register(() => new GmapRequestPacket());
        Register(() => new GmapDataPacket());
        Register(() => new WeaponListPacket());
        Register(() => new WeaponRequestPacket());
        Register(() => new WeaponScriptPacket());
        Register(() => new WeaponNotFoundPacket());
        Register(() => new WeaponAddPacket());
        Register(() => new WeaponRemovePacket());
        Register(() => new TriggerServerPacket());
        Register(() => new TriggerClientPacket());
        Register(() => new PlayerFlagPacket());
        Register(() => new ServerFlagPacket());
        Register(() => new FlagSnapshotPacket());
        Register(() => new SetPlayerFlagPacket());
        Register(() => new RcChatPacket());
        Register(() => new RcCommandPacket());
        Register(() => new RcLogPacket());
        Register(() => new RcPlayerListPacket());
        Register(() => new RcPlayerUpdatePacket());
        Register(() => new RcPlayerAdminPacket());
        Register(() => new RcFileListPacket());
        Register(() => new RcFileListResponsePacket());
        Register(() => new RcFileGetPacket());
        Register(() => new RcFileBeginPacket());
        Register(() => new RcFileChunkPacket());
        Register(() => new RcFileCompletePacket());
        Register(() => new RcFilePutBeginPacket());
        Register(() => new RcFileOpResultPacket());
        Register(() => new RcFileDeletePacket());
        Register(() => new RcFileRenamePacket());
        Register(() => new RcServerOptionsGetPacket());
        Register(() => new RcServerOptionsDataPacket());
        Register(() => new RcServerOptionsSetPacket());
        Register(() => new RcScriptReloadPacket());
        Register(() => new RcScriptReloadResultPacket());
        Register(() => new RcPlayerAttrsGetPacket());
        Register(() => new RcPlayerAttrsDataPacket());
        Register(() => new RcPlayerAttrsSetPacket());
        Register(() => new RcFolderConfigGetPacket());
        Register(() => new RcFolderConfigDataPacket());
        Register(() => new RcFolderConfigSetPacket());
        Register(() => new RcFolderRootsPacket());
        Register(() => new NpcAddPacket());
        Register(() => new NpcPropsChangedPacket());
        Register(() => new NpcTriggerActionPacket());
        Register(() => new NpcTriggerClientPacket());
        Register(() => new NpcRemovePacket());
        Register(() => new NpcMovePacket());
        Register(() => new NpcMoveStopPacket());
        Register(() => new ProjectileAddPacket());
        Register(() => new ProjectileStopPacket());
        Register(() => new ClassListPacket());
        Register(() => new ClassRequestPacket());
        Register(() => new ClassScriptPacket());
        Register(() => new ClassNotFoundPacket());
        Register(() => new ClassJoinPacket());
        Register(() => new ClassLeavePacket());
        Register(() => new RcAccountRightsGetPacket());
        Register(() => new RcAccountRightsDataPacket());
        Register(() => new RcAccountRightsSetPacket());
        Register(() => new RcSqlDbListGetPacket());
        Register(() => new RcSqlDbListPacket());
        Register(() => new RcSqlSchemaGetPacket());
        Register(() => new RcSqlSchemaDataPacket());
        Register(() => new RcSqlExecPacket());
        Register(() => new RcSqlResultPacket());
        Register(() => new RcSqlDbCreatePacket());
        Register(() => new RcSqlDbDeletePacket());
        Register(() => new CollectionSnapshotPacket());
        Register(() => new CollectionDeltaPacket());
        Register(() => new CollectionDropPacket());
        Register(() => new CollectionHavePacket());
        Register(() => new CollectionUpToDatePacket());
        Register(() => new CollectionQueryPacket());
        Register(() => new CollectionQueryResultPacket());
        Register(() => new CollectionFetchPacket());
        Register(() => new CollectionFetchResultPacket());
        Register(() => new CollectionCacheHavePacket());
        Register(() => new RcCollectionsGetPacket());
        Register(() => new RcCollectionsDataPacket());
        Register(() => new RcCollectionCreatePacket());
        Register(() => new RcCollectionDeletePacket());
        Register(() => new RcCollectionScopesGetPacket());
        Register(() => new RcCollectionScopesDataPacket());
        Register(() => new RcCollectionRecordsGetPacket());
        Register(() => new RcCollectionRecordsDataPacket());
        Register(() => new RcCollectionRecordPutPacket());
        Register(() => new RcCollectionSetReadOnlyPacket());
        Register(() => new RcCollectionSetSchemaPacket());
    }

    private static void Register(Func<IPacket> factory)
    {
        // The factory is invoked once here just to learn its id, so each packet's constructor runs
        // during registration and that throwaway instance is discarded.
        var id = factory().Id;
        // TryAdd keeps the first factory and returns false on a repeated key instead of
        // overwriting it, which turns an id collision into a startup failure rather than the
        // silent loss of one packet type.
        if (!Factories.TryAdd(id, factory))
        {
            throw new InvalidOperationException($"Duplicate packet id {id}.");
        }
    }

    /// <summary>
    /// Returns a fresh blank packet for a registered id and null for any id without a factory.
    /// </summary>
    public static IPacket? Create(PacketId id) => Factories.TryGetValue(id, out var factory) ? factory() : null;

    public static byte[] Serialize(IPacket packet)
    {
        using var writer = new PacketWriter();
        // The cast keeps the id to two bytes, and BinaryWriter stores it little-endian, so an id
        // of 5 becomes the bytes 05 00 at the start of the array, ahead of whatever the packet
        // body writes.
        writer.WriteUInt16((ushort)packet.Id);
        packet.Serialize(writer);
        // ToArray runs inside the using scope, before the writer is disposed, and copies the
        // buffered bytes into a new array the caller owns.
        return writer.ToArray();
    }

    public static IPacket? Deserialize(byte[] payload)
    {
        using var reader = new PacketReader(payload, 0, payload.Length);
        // The first two bytes select the packet type; for an unknown id Create yields null and the
        // body bytes stay unread.
        var packet = Create((PacketId)reader.ReadUInt16());
        // The null-conditional call skips the body for an unknown id, so callers must treat a null
        // result as an unrecognized packet.
        packet?.Deserialize(reader);
        return packet;
    }
}
