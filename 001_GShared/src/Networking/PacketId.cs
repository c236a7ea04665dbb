namespace GShared.Networking;

/// <summary>
/// Numeric IDs for wire packets. The wire layout depends on these exact values, so never reorder existing entries.
/// </summary>
public enum PacketId : ushort
{
    /// <summary>
    /// Gaps between ranges are unused ids; reusing one for a new packet breaks any peer that still
    /// knows the old meaning.
    /// </summary>
    Ping = 1,
    Pong = 2,
    Disconnect = 3,

    LoginRequest = 10,
    LoginResponse = 11,

    ChatMessage = 20,

    PlayerMove = 21,
    PlayerAdd = 22,
    PlayerRemove = 23,
    PlayerMoved = 24,
    PlayerEnterLevel = 25,
    PlayerChat = 26,
    PlayerWarp = 27,
    PlayerProps = 28,
    PlayerPropsChanged = 29,

    AssetRequest = 30,
    AssetBegin = 31,
    AssetChunk = 32,
    AssetComplete = 33,
    AssetNotFound = 34,
    AssetUpToDate = 35,
    DefaultAssetManifest = 36,

    LevelRequest = 40,
    LevelData = 41,
    LevelNotFound = 42,
    PaintTile = 43,
    UpdateLevel = 44,

    /// <summary>
    /// 45 is unassigned, so level packets jump from 44 to 46.
    /// </summary>
    LevelReload = 46,

    LinkTouch = 47,

    GmapRequest = 48,
    GmapData = 49,

    WeaponList = 50,
    WeaponRequest = 51,
    WeaponScript = 52,
    WeaponNotFound = 53,
    WeaponAdd = 54,
    WeaponRemove = 55,

    TriggerServer = 60,
    TriggerClient = 61,

    PlayerFlag = 62,
    ServerFlag = 63,
    FlagSnapshot = 64,
    SetPlayerFlag = 65,

    RcChat = 70,
    RcCommand = 71,
    RcLog = 72,
    RcPlayerList = 73,
    RcPlayerUpdate = 74,
    RcPlayerAdmin = 75,

    RcFileList = 76,
    RcFileListResponse = 77,
    RcFileGet = 78,
    RcFileBegin = 79,
    RcFileChunk = 80,
    RcFileComplete = 81,
    RcFilePutBegin = 82,
    RcFileOpResult = 83,
    RcFileDelete = 84,
    RcFileRename = 85,
    RcServerOptionsGet = 86,
    RcServerOptionsData = 87,
    RcServerOptionsSet = 88,
    RcScriptReload = 89,
    RcScriptReloadResult = 90,
    RcPlayerAttrsGet = 91,
    RcPlayerAttrsData = 92,
    RcPlayerAttrsSet = 93,
    RcFolderConfigGet = 94,
    RcFolderConfigData = 95,
    RcFolderConfigSet = 96,
    RcFolderRoots = 97,

    NpcAdd = 100,
    NpcPropsChanged = 101,
    NpcTriggerAction = 102,
    NpcTriggerClient = 103,
    NpcRemove = 104,
    NpcMove = 105,
    NpcMoveStop = 106,

    ProjectileAdd = 110,
    ProjectileStop = 111,

    /// <summary>
    /// Class script packets use the 120 range.
    /// </summary>
    ClassList = 120,

    /// <summary>A client asks to fetch one class script package by name.</summary>
    ClassRequest = 121,

    /// <summary>The server ships one class script package.</summary>
    ClassScript = 122,

    /// <summary>The requested class is not loaded.</summary>
    ClassNotFound = 123,

    /// <summary>Server-to-client broadcast that a class script is loaded or refreshed.</summary>
    ClassJoin = 124,

    /// <summary>Server-to-client broadcast that a loaded class script left.</summary>
    ClassLeave = 125,

    /// <summary>Remote-control account administration: ask for the account rights picture.</summary>
    RcAccountRightsGet = 130,

    /// <summary>Server-to-RC reply with the rights picture.</summary>
    RcAccountRightsData = 131,

    /// <summary>RC-to-server: replace accounts' rights.</summary>
    RcAccountRightsSet = 132,

    /// <summary>The client already holds the requested level.</summary>
    LevelUpToDate = 140,

    /// <summary>
    /// Remote SQL packets use ids 150-157 in request and reply pairs.
    /// </summary>
    RcSqlDbListGet = 150,
    RcSqlDbList = 151,
    RcSqlSchemaGet = 152,
    RcSqlSchemaData = 153,
    RcSqlExec = 154,
    RcSqlResult = 155,
    RcSqlDbCreate = 156,
    RcSqlDbDelete = 157,

    /// <summary>Domain collections: a server-to-client set snapshot (full records under a revision).</summary>
    CollectionSnapshot = 160,
    /// <summary>Domain collections: a server-to-client mutation batch carried as typed ops.</summary>
    CollectionDelta = 161,
    /// <summary>Domain collections: a server-to-client whole-set deletion notice.</summary>
    CollectionDrop = 162,
    /// <summary>Domain collections: a client's cache announcement for a reconnect.</summary>
    CollectionHave = 163,
    /// <summary>Domain collections: a client's confirmation its cached set is current.</summary>
    CollectionUpToDate = 164,
    /// <summary>Domain collections: a client's query.</summary>
    CollectionQuery = 165,
    /// <summary>Domain collections: a server-to-client query reply.</summary>
    CollectionQueryResult = 166,
    /// <summary>Domain collections: a client's keyed pull of records.</summary>
    CollectionFetch = 167,
    /// <summary>Domain collections: a server-to-client keyed reply.</summary>
    CollectionFetchResult = 168,
    /// <summary>Domain collections: the client evicted a cached projection.</summary>
    CollectionCacheHave = 169,

    /// <summary>
    /// Remote-control collection management; each Get is paired with the Data id after it.
    /// </summary>
    RcCollectionsGet = 170,
    RcCollectionsData = 171,
    RcCollectionCreate = 172,
    RcCollectionDelete = 173,
    RcCollectionScopesGet = 174,
    RcCollectionScopesData = 175,
    RcCollectionRecordsGet = 176,
    RcCollectionRecordsData = 177,
    RcCollectionRecordPut = 178,
    RcCollectionSetReadOnly = 179,
    RcCollectionSetSchema = 180,
}
