/*
 * Defines the wire layouts of the asset packets: a request carrying a name, cached hash and
 * category, and replies that either name the asset (not found, up to date), announce a transfer,
 * carry a chunk of data or close a transfer, plus a manifest listing name and category pairs. The
 * begin, chunk and complete packets share a TransferId field, so the data chunks can be matched to
 * the header that announced them. In every class Serialize and Deserialize handle the same fields
 * in the same order. Changing one side without the other shifts every later field on the wire.
 */
namespace GShared.Networking.Packets;

public sealed class AssetRequestPacket : IPacket
{
    public PacketId Id => PacketId.AssetRequest;
    public string Name = "";
    /// <summary>
    /// Defaults to an empty array rather than null, so Serialize always has an array to write even
    /// when the caller sets no hash.
    /// </summary>
    public byte[] CachedHash = [];
    public AssetCategory Category;

    /// <summary>
    /// Category goes on the wire as one byte, so AssetCategory values must fit in 0 to 255.
    /// Deserialize casts the byte back without checking that it is a defined member.
    /// </summary>
    public void Serialize(PacketWriter writer) { writer.WriteString(Name); writer.WriteBytes(CachedHash); writer.WriteByte((byte)Category); }
    public void Deserialize(PacketReader reader) { Name = reader.ReadString(); CachedHash = reader.ReadBytes(); Category = (AssetCategory)reader.ReadByte(); }
}

public sealed class AssetBeginPacket : IPacket
{
    public PacketId Id => PacketId.AssetBegin;
    public uint TransferId;
    public string Name = "";
    public string ResolvedName = "";
    /// <summary>
    /// TotalSize is written as a 64-bit integer, so sizes are not limited to the 32-bit range used
    /// for TransferId.
    /// </summary>
    public long TotalSize;
    public byte[] Hash = [];

    public void Serialize(PacketWriter writer) { writer.WriteUInt32(TransferId); writer.WriteString(Name); writer.WriteString(ResolvedName); writer.WriteInt64(TotalSize); writer.WriteBytes(Hash); }
    public void Deserialize(PacketReader reader) { TransferId = reader.ReadUInt32(); Name = reader.ReadString(); ResolvedName = reader.ReadString(); TotalSize = reader.ReadInt64(); Hash = reader.ReadBytes(); }
}

public sealed class AssetChunkPacket : IPacket
{
    public PacketId Id => PacketId.AssetChunk;
    public uint TransferId;
    public byte[] Data = [];

    public void Serialize(PacketWriter writer) { writer.WriteUInt32(TransferId); writer.WriteBytes(Data); }
    public void Deserialize(PacketReader reader) { TransferId = reader.ReadUInt32(); Data = reader.ReadBytes(); }
}

public sealed class AssetCompletePacket : IPacket
{
    public PacketId Id => PacketId.AssetComplete;
    public uint TransferId;

    public void Serialize(PacketWriter writer) => writer.WriteUInt32(TransferId);
    public void Deserialize(PacketReader reader) => TransferId = reader.ReadUInt32();
}

public sealed class AssetNotFoundPacket : IPacket
{
    public PacketId Id => PacketId.AssetNotFound;
    public string Name = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

public sealed class AssetUpToDatePacket : IPacket
{
    public PacketId Id => PacketId.AssetUpToDate;
    public string Name = "";
    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

/// <summary>
/// Server -> GraalEditor handshake response so the IDE can predict, per unpacked
/// folder and prototype, which extracted-server files will be auto-pulled as
/// DefaultFile/DefaultModel/DefaultTexture. Enables targeted warming on open.
/// </summary>
public sealed class DefaultAssetManifestPacket : IPacket
{
    public PacketId Id => PacketId.DefaultAssetManifest;
    public List<(string Name, AssetCategory Category)> Assets = [];

    public void Serialize(PacketWriter writer)
    {
        // The count is written as a VarInt, not the fixed UInt16 that ClassListPacket uses, so
        // Deserialize must read it back with ReadVarInt.
        writer.WriteVarInt(Assets.Count);
        foreach (var (name, category) in Assets)
        {
            writer.WriteString(name);
            writer.WriteByte((byte)category);
        }
    }

    public void Deserialize(PacketReader reader)
    {
        var count = reader.ReadVarInt();
        // The starting capacity is capped at 4096, so a large claimed count does not preallocate a
        // huge list up front. The loop still reads every entry: a count of 10000 starts at
        // capacity 4096, and the list grows as entries are added.
        Assets = new List<(string, AssetCategory)>(Math.Min(count, 4096));
        for (var i = 0; i < count; i++)
            Assets.Add((reader.ReadString(), (AssetCategory)reader.ReadByte()));
    }
}
