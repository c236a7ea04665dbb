/*
 * Defines the wire messages for named, scoped collections of keyed JSON records: full snapshots,
 * incremental ops, drops, version checks, remote queries and key fetches. Each packet writes its
 * fields through PacketWriter in a fixed order and reads them back through PacketReader in that
 * same order, so any change to one method must be mirrored in the other. Lists go out as a count
 * from WriteVarInt followed by that many entries. On reading,
 * ArgumentOutOfRangeException.ThrowIfNegative rejects a negative count, and each list field is
 * replaced with a new list. The query and fetch packets and both result packets carry a RequestId
 * as their first field.
 */
using System;
using System.Collections.Generic;

namespace GShared.Networking.Packets;

/// <summary>Full current state of a collection.</summary>
public sealed class CollectionSnapshotPacket : IPacket
{
    public string Collection = "";
    public string Scope = "";
    public ulong Version;
    /// <summary>Records as {key, json}.</summary>
    public List<(string Key, string Json)> Records = new();

    public PacketId Id => PacketId.CollectionSnapshot;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Collection);
        writer.WriteString(Scope);
        writer.WriteUInt64(Version);
        // The count comes before the entries so Deserialize knows how many pairs to read. An empty
        // list writes only a count of 0.
        writer.WriteVarInt(Records.Count);
        foreach (var (k, j) in Records) { writer.WriteString(k); writer.WriteString(j); }
    }

    public void Deserialize(PacketReader reader)
    {
        Collection = reader.ReadString();
        Scope = reader.ReadString();
        Version = reader.ReadUInt64();
        var n = reader.ReadVarInt();
        // Without this check a negative count would make the loop below run zero times and pass
        // silently as an empty list. Here it throws instead.
        ArgumentOutOfRangeException.ThrowIfNegative(n);
        // A new list replaces the old one, so deserializing into a reused instance does not append
        // to earlier records.
        Records = new List<(string, string)>();
        // Tuple elements are evaluated left to right, so the first ReadString yields the key and
        // the second the JSON, matching the write order.
        for (var i = 0; i < n; i++) Records.Add((reader.ReadString(), reader.ReadString()));
    }
}

/// <summary>An incremental change to a collection.</summary>
public sealed class CollectionDeltaPacket : IPacket
{
    public string Collection = "";
    public string Scope = "";
    public ulong Version;
    public List<CollectionOp> Ops = new();

    public PacketId Id => PacketId.CollectionDelta;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Collection);
        writer.WriteString(Scope);
        writer.WriteUInt64(Version);
        writer.WriteVarInt(Ops.Count);
        // Each op takes three fields in order: Kind as a single byte, then Key, then Json. Kind's
        // value is passed through unchecked in both directions.
        foreach (var op in Ops) { writer.WriteByte(op.Kind); writer.WriteString(op.Key); writer.WriteString(op.Json); }
    }

    public void Deserialize(PacketReader reader)
    {
        Collection = reader.ReadString();
        Scope = reader.ReadString();
        Version = reader.ReadUInt64();
        var n = reader.ReadVarInt();
        ArgumentOutOfRangeException.ThrowIfNegative(n);
        Ops = new List<CollectionOp>();
        for (var i = 0; i < n; i++)
            Ops.Add(new CollectionOp { Kind = reader.ReadByte(), Key = reader.ReadString(), Json = reader.ReadString() });
    }
}

/// <summary>
/// Carries only the (collection, scope) pair, with no version or records.
/// </summary>
public sealed class CollectionDropPacket : IPacket
{
    public string Collection = "";
    public string Scope = "";
    public PacketId Id => PacketId.CollectionDrop;
    public void Serialize(PacketWriter writer) { writer.WriteString(Collection); writer.WriteString(Scope); }
    public void Deserialize(PacketReader reader) { Collection = reader.ReadString(); Scope = reader.ReadString(); }
}

/// <summary>"I hold this (collection, scope) at this version."</summary>
public sealed class CollectionHavePacket : IPacket
{
    public string Collection = "";
    public string Scope = "";
    public ulong Version;

    public PacketId Id => PacketId.CollectionHave;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Collection);
        writer.WriteString(Scope);
        writer.WriteUInt64(Version);
    }

    public void Deserialize(PacketReader reader)
    {
        Collection = reader.ReadString();
        Scope = reader.ReadString();
        Version = reader.ReadUInt64();
    }
}

/// <summary>"Your copy at this version is still current."</summary>
public sealed class CollectionUpToDatePacket : IPacket
{
    public string Collection = "";
    public string Scope = "";
    public ulong Version;

    public PacketId Id => PacketId.CollectionUpToDate;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Collection);
        writer.WriteString(Scope);
        writer.WriteUInt64(Version);
    }

    public void Deserialize(PacketReader reader)
    {
        Collection = reader.ReadString();
        Scope = reader.ReadString();
        Version = reader.ReadUInt64();
    }
}

/// <summary>
/// A remote query: "run this query against the copy the server holds, and send back just
/// the matching rows". RequestId lets concurrent queries be matched to their results.
/// </summary>
public sealed class CollectionQueryPacket : IPacket
{
    public uint RequestId;
    public string Collection = "";
    public string Scope = "";
    public string Where = "";
    /// <summary>
    /// Defaults to "[]", so an unset instance sends an empty JSON array rather than an empty
    /// string.
    /// </summary>
    public string ParamsJson = "[]";
    public int Limit;
    public int Offset;

    public PacketId Id => PacketId.CollectionQuery;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(RequestId);
        writer.WriteString(Collection);
        writer.WriteString(Scope);
        writer.WriteString(Where);
        writer.WriteString(ParamsJson);
        // Limit and Offset use the same varint encoding as list counts. On read they are stored as
        // returned, with no sign check like the one applied to counts.
        writer.WriteVarInt(Limit);
        writer.WriteVarInt(Offset);
    }

    public void Deserialize(PacketReader reader)
    {
        RequestId = reader.ReadUInt32();
        Collection = reader.ReadString();
        Scope = reader.ReadString();
        Where = reader.ReadString();
        ParamsJson = reader.ReadString();
        Limit = reader.ReadVarInt();
        Offset = reader.ReadVarInt();
    }
}

/// <summary>"Give me exactly these records out of this collection."</summary>
public sealed class CollectionFetchPacket : IPacket
{
    /// <summary>
    /// Unlike the query packet and the fetch result, a fetch request carries no Scope.
    /// </summary>
    public uint RequestId;
    public string Collection = "";
    public List<string> Keys = new();

    public PacketId Id => PacketId.CollectionFetch;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(RequestId);
        writer.WriteString(Collection);
        writer.WriteVarInt(Keys.Count);
        foreach (var k in Keys) writer.WriteString(k);
    }

    public void Deserialize(PacketReader reader)
    {
        RequestId = reader.ReadUInt32();
        Collection = reader.ReadString();
        var n = reader.ReadVarInt();
        ArgumentOutOfRangeException.ThrowIfNegative(n);
        Keys = new List<string>();
        for (var i = 0; i < n; i++) Keys.Add(reader.ReadString());
    }
}

/// <summary>
/// Reply to a CollectionFetchPacket. Missing lists requested keys that don't exist.
/// </summary>
public sealed class CollectionFetchResultPacket : IPacket
{
    public uint RequestId;
    public bool Ok;
    public string Error = "";
    public string Collection = "";
    public string Scope = "";
    public ulong Version;
    public List<(string Key, string Json)> Records = new();
    public List<string> Missing = new();

    public PacketId Id => PacketId.CollectionFetchResult;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(RequestId);
        // Ok and Error are always written, followed by every remaining field and both lists. A
        // failed result therefore still carries collection, scope, version and two counts, which
        // may be 0.
        writer.WriteBool(Ok);
        writer.WriteString(Error);
        writer.WriteString(Collection);
        writer.WriteString(Scope);
        writer.WriteUInt64(Version);
        writer.WriteVarInt(Records.Count);
        foreach (var (k, j) in Records) { writer.WriteString(k); writer.WriteString(j); }
        // The Missing list follows Records with its own count. The reader must consume every
        // record before reading the second count, or the stream falls out of step.
        writer.WriteVarInt(Missing.Count);
        foreach (var m in Missing) writer.WriteString(m);
    }

    public void Deserialize(PacketReader reader)
    {
        RequestId = reader.ReadUInt32();
        Ok = reader.ReadBool();
        Error = reader.ReadString();
        Collection = reader.ReadString();
        Scope = reader.ReadString();
        Version = reader.ReadUInt64();
        var n = reader.ReadVarInt();
        ArgumentOutOfRangeException.ThrowIfNegative(n);
        Records = new List<(string, string)>();
        for (var i = 0; i < n; i++) Records.Add((reader.ReadString(), reader.ReadString()));
        // The same variable is reused for the second count, and that count gets its own negative
        // check below.
        n = reader.ReadVarInt();
        ArgumentOutOfRangeException.ThrowIfNegative(n);
        Missing = new List<string>();
        for (var i = 0; i < n; i++) Missing.Add(reader.ReadString());
    }
}

/// <summary>
/// A client telling a server which (collection, scope, version) it already holds.
/// </summary>
public sealed class CollectionCacheHavePacket : IPacket
{
    public string Collection = "";
    public string Scope = "";
    public ulong Version;
    /// <summary>Record keys the client already holds at <see cref="Version"/>.</summary>
    public List<string> Keys = new();

    public PacketId Id => PacketId.CollectionCacheHave;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Collection); writer.WriteString(Scope);
        writer.WriteUInt64(Version);
        // Keys are sent after Version as a count and then one string per key, with no pairing to
        // JSON.
        writer.WriteVarInt(Keys.Count);
        foreach (var k in Keys) writer.WriteString(k);
    }

    public void Deserialize(PacketReader reader)
    {
        Collection = reader.ReadString(); Scope = reader.ReadString();
        Version = reader.ReadUInt64();
        var n = reader.ReadVarInt();
        ArgumentOutOfRangeException.ThrowIfNegative(n);
        Keys = new List<string>();
        for (var i = 0; i < n; i++) Keys.Add(reader.ReadString());
    }
}

/// <summary>Reply to a CollectionQueryPacket.</summary>
public sealed class CollectionQueryResultPacket : IPacket
{
    public uint RequestId;
    public bool Ok;
    public string Error = "";
    public List<(string Key, string Json)> Records = new();

    public PacketId Id => PacketId.CollectionQueryResult;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(RequestId);
        writer.WriteBool(Ok);
        writer.WriteString(Error);
        // Error is written before the records, so the reader gets Ok and Error before it sees any
        // rows.
        writer.WriteVarInt(Records.Count);
        foreach (var (k, j) in Records) { writer.WriteString(k); writer.WriteString(j); }
    }

    public void Deserialize(PacketReader reader)
    {
        RequestId = reader.ReadUInt32();
        Ok = reader.ReadBool();
        Error = reader.ReadString();
        var n = reader.ReadVarInt();
        ArgumentOutOfRangeException.ThrowIfNegative(n);
        Records = new List<(string, string)>();
        for (var i = 0; i < n; i++) Records.Add((reader.ReadString(), reader.ReadString()));
    }
}
