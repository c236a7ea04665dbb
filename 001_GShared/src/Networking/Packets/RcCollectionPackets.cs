/*
 * Packets for remote-control management of named collections: listing them with a read-only flag
 * and schema text, creating and deleting them, listing their scopes with versions, reading and
 * putting records, and setting read-only state and schema. Each packet writes its fields through
 * PacketWriter in a fixed order and reads them back through PacketReader in that same order. Lists
 * go out as a varint count followed by the entries. Any mismatch between the two orders shifts
 * every later field.
 */
namespace GShared.Networking.Packets;

/// <summary>
/// Remote-control collection management. Every list count is checked against the bytes left, as
/// the remote console's lists are: each entry costs at least one byte, so a larger count is forged.
/// </summary>
public sealed class RcCollectionsGetPacket : IPacket
{
    public PacketId Id => PacketId.RcCollectionsGet;
    /// <summary>
    /// The request carries no payload; its packet id alone is the whole message.
    /// </summary>
    public void Serialize(PacketWriter writer) { }
    public void Deserialize(PacketReader reader) { }
}

/// <summary>
/// Each entry on the wire is a name string, a read-only bool and a schema string.
/// </summary>
public sealed class RcCollectionsDataPacket : IPacket
{
    public List<(string Name, bool ReadOnly, string SchemaJson)> Collections = [];
    public PacketId Id => PacketId.RcCollectionsData;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteVarInt(Collections.Count);
        foreach (var (name, readOnly, schemaJson) in Collections) { writer.WriteString(name); writer.WriteBool(readOnly); writer.WriteString(schemaJson); }
    }

    public void Deserialize(PacketReader reader)
    {
        int n = reader.ReadVarInt();
        // For example, a count of 100 with one byte left throws here, before a list is allocated.
        if (n < 0 || n > reader.Remaining) throw new InvalidDataException($"Invalid collection count {n}.");
        // Because n is at most Remaining, the capacity handed to the list stays within the size of
        // the received data.
        Collections = new List<(string, bool, string)>(n);
        // Name, then readOnly, then schema are read in the same order Serialize writes them.
        for (int i = 0; i < n; i++) { string name = reader.ReadString(); bool readOnly = reader.ReadBool(); Collections.Add((name, readOnly, reader.ReadString())); }
    }
}

public sealed class RcCollectionCreatePacket : IPacket
{
    public string Collection = "";
    public PacketId Id => PacketId.RcCollectionCreate;

    public void Serialize(PacketWriter writer) => writer.WriteString(Collection);
    public void Deserialize(PacketReader reader) => Collection = reader.ReadString();
}

public sealed class RcCollectionDeletePacket : IPacket
{
    public string Collection = "";
    public PacketId Id => PacketId.RcCollectionDelete;

    public void Serialize(PacketWriter writer) => writer.WriteString(Collection);
    public void Deserialize(PacketReader reader) => Collection = reader.ReadString();
}

public sealed class RcCollectionScopesGetPacket : IPacket
{
    public string Collection = "";
    public PacketId Id => PacketId.RcCollectionScopesGet;

    public void Serialize(PacketWriter writer) => writer.WriteString(Collection);
    public void Deserialize(PacketReader reader) => Collection = reader.ReadString();
}

public sealed class RcCollectionScopesDataPacket : IPacket
{
    public string Collection = "";
    /// <summary>
    /// Each scope goes out as a string followed by an 8-byte version.
    /// </summary>
    public List<(string Scope, ulong Version)> Scopes = [];
    public PacketId Id => PacketId.RcCollectionScopesData;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Collection);
        writer.WriteVarInt(Scopes.Count);
        foreach (var (scope, version) in Scopes) { writer.WriteString(scope); writer.WriteUInt64(version); }
    }

    public void Deserialize(PacketReader reader)
    {
        Collection = reader.ReadString();
        int n = reader.ReadVarInt();
        // A count that passes this check but overruns the data still fails, because the reads
        // inside the loop throw InvalidDataException once the bytes run out.
        if (n < 0 || n > reader.Remaining) throw new InvalidDataException($"Invalid scope count {n}.");
        Scopes = new List<(string, ulong)>(n);
        for (int i = 0; i < n; i++) { string scope = reader.ReadString(); Scopes.Add((scope, reader.ReadUInt64())); }
    }
}

public sealed class RcCollectionRecordsGetPacket : IPacket
{
    public string Collection = "", Scope = "";
    public PacketId Id => PacketId.RcCollectionRecordsGet;

    public void Serialize(PacketWriter writer) { writer.WriteString(Collection); writer.WriteString(Scope); }
    public void Deserialize(PacketReader reader) { Collection = reader.ReadString(); Scope = reader.ReadString(); }
}

/// <summary>
/// The records of one scope, laid out as a CollectionSnapshotPacket.
/// </summary>
public sealed class RcCollectionRecordsDataPacket : IPacket
{
    public string Collection = "", Scope = "";
    /// <summary>
    /// Version is written as 8 bytes between Scope and the record count.
    /// </summary>
    public ulong Version;
    public List<(string Key, string Json)> Records = [];
    public PacketId Id => PacketId.RcCollectionRecordsData;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Collection);
        writer.WriteString(Scope);
        writer.WriteUInt64(Version);
        writer.WriteVarInt(Records.Count);
        foreach (var (k, j) in Records) { writer.WriteString(k); writer.WriteString(j); }
    }

    public void Deserialize(PacketReader reader)
    {
        Collection = reader.ReadString();
        Scope = reader.ReadString();
        Version = reader.ReadUInt64();
        int n = reader.ReadVarInt();
        if (n < 0 || n > reader.Remaining) throw new InvalidDataException($"Invalid record count {n}.");
        Records = new List<(string, string)>(n);
        // Tuple elements are evaluated left to right, so Key is read before Json, matching
        // Serialize.
        for (int i = 0; i < n; i++) Records.Add((reader.ReadString(), reader.ReadString()));
    }
}

public sealed class RcCollectionRecordPutPacket : IPacket
{
    /// <summary>
    /// The four strings go on the wire as Collection, Scope, Key, Json.
    /// </summary>
    public string Collection = "", Scope = "", Key = "", Json = "";
    public PacketId Id => PacketId.RcCollectionRecordPut;

    public void Serialize(PacketWriter writer) { writer.WriteString(Collection); writer.WriteString(Scope); writer.WriteString(Key); writer.WriteString(Json); }
    public void Deserialize(PacketReader reader) { Collection = reader.ReadString(); Scope = reader.ReadString(); Key = reader.ReadString(); Json = reader.ReadString(); }
}

public sealed class RcCollectionSetReadOnlyPacket : IPacket
{
    public string Collection = "";
    public bool ReadOnly;
    public PacketId Id => PacketId.RcCollectionSetReadOnly;

    /// <summary>
    /// The bool takes one byte after the collection name.
    /// </summary>
    public void Serialize(PacketWriter writer) { writer.WriteString(Collection); writer.WriteBool(ReadOnly); }
    public void Deserialize(PacketReader reader) { Collection = reader.ReadString(); ReadOnly = reader.ReadBool(); }
}

public sealed class RcCollectionSetSchemaPacket : IPacket
{
    public string Collection = "", SchemaJson = "";
    public PacketId Id => PacketId.RcCollectionSetSchema;

    public void Serialize(PacketWriter writer) { writer.WriteString(Collection); writer.WriteString(SchemaJson); }
    public void Deserialize(PacketReader reader) { Collection = reader.ReadString(); SchemaJson = reader.ReadString(); }
}
