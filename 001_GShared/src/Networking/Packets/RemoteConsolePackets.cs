/*
 * These types define the request and reply bodies used by the Rc console: folder roots, script
 * reload, per-account attribute and rights GET/SET/data, and SQL database list, schema, exec,
 * result, create and delete. Each Serialize writes its fields in a fixed order that the matching
 * Deserialize reads back identically. Every list is prefixed with a VarInt count. Before presizing
 * the list, each Deserialize throws InvalidDataException when that count is negative or larger
 * than the bytes left. JSON payloads such as attributes, schema and results travel as opaque
 * strings and are never parsed in these classes.
 */
using System.Collections.Generic;
using System.IO;
using GShared.Networking;
using GShared.Networking.Packets;

namespace GShared.Networking.Packets;

public sealed class RcFolderRootsPacket : IPacket
{
    /// <summary>
    /// Each root pairs an AssetCategory, sent as one byte, with a relative directory string.
    /// </summary>
    public List<(AssetCategory Category, string RelDir)> Roots = [];
    public PacketId Id => PacketId.RcFolderRoots;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteVarInt(Roots.Count);
        foreach (var (c, dir) in Roots) { writer.WriteByte((byte)c); writer.WriteString(dir); }
    }

    public void Deserialize(PacketReader reader)
    {
        var n = reader.ReadVarInt();
        // A negative count or one above Remaining is rejected before the List capacity is
        // allocated. Every root takes at least its category byte, so a valid count never exceeds
        // the remaining bytes. For example, a count of 1,000,000 in a 20-byte payload throws
        // instead of allocating a million-slot list.
        if (n < 0 || n > reader.Remaining) throw new InvalidDataException($"Invalid root count {n}.");
        Roots = new List<(AssetCategory, string)>(n);
        for (int i = 0; i < n; i++)
        {
            // The category byte is cast without a range check, so unknown values pass through
            // unchanged.
            var c = (AssetCategory)reader.ReadByte();
            Roots.Add((c, reader.ReadString()));
        }
    }
}

public sealed class RcScriptReloadPacket : IPacket
{
    public RcScriptReloadKind Kind;
    public string Path = "";
    public PacketId Id => PacketId.RcScriptReload;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteByte((byte)Kind);
        writer.WriteString(Path);
    }

    public void Deserialize(PacketReader reader)
    {
        Kind = (RcScriptReloadKind)reader.ReadByte();
        // Path is optional on the wire. If the payload ends right after the Kind byte, Path
        // becomes "" instead of reading past the end. Serialize always writes it.
        Path = reader.Remaining > 0 ? reader.ReadString() : "";
    }
}

public sealed class RcScriptReloadResultPacket : IPacket
{
    public bool Ok;
    public string Diagnostics = "";
    public List<string> Reloaded = [];
    public PacketId Id => PacketId.RcScriptReloadResult;

    /// <summary>
    /// Layout is the Ok flag, the Diagnostics text, then a VarInt count followed by one string per
    /// reloaded name.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteBool(Ok);
        writer.WriteString(Diagnostics);
        writer.WriteVarInt(Reloaded.Count);
        foreach (var n in Reloaded) writer.WriteString(n);
    }

    public void Deserialize(PacketReader reader)
    {
        Ok = reader.ReadBool();
        Diagnostics = reader.ReadString();
        int n = reader.ReadVarInt();
        // Same count guard as the folder roots: each name needs at least its string encoding, and
        // the list capacity is bounded by the payload size.
        if (n < 0 || n > reader.Remaining) throw new InvalidDataException($"Invalid reloaded count {n}.");
        Reloaded = new List<string>(n);
        for (int i = 0; i < n; i++) Reloaded.Add(reader.ReadString());
    }
}

/// <summary>GET the per-account player attribute file (prototype <c>//player/attr</c>).</summary>
public sealed class RcPlayerAttrsGetPacket : IPacket
{
    public string Account = "";
    public PacketId Id => PacketId.RcPlayerAttrsGet;

    public void Serialize(PacketWriter writer) => writer.WriteString(Account);
    public void Deserialize(PacketReader reader) => Account = reader.ReadString();
}

/// <summary>Reply to GET/SET: the account plus its attribute map as a JSON object string, plus whether
/// it is currently online (SET fan-out targets live clients only, never restarted offline persistence).</summary>
public sealed class RcPlayerAttrsDataPacket : IPacket
{
    public string Account = "";
    /// <summary>
    /// Written between Account and Json, so readers must take the bool second.
    /// </summary>
    public bool Online;
    public string Json = "";
    public PacketId Id => PacketId.RcPlayerAttrsData;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Account);
        writer.WriteBool(Online);
        writer.WriteString(Json);
    }

    public void Deserialize(PacketReader reader)
    {
        Account = reader.ReadString();
        Online = reader.ReadBool();
        Json = reader.ReadString();
    }
}

/// <summary>SET replaces the account's attribute file and, if online, fans a <c>playerAttrs</c> DOM event.</summary>
public sealed class RcPlayerAttrsSetPacket : IPacket
{
    public string Account = "";
    public string Json = "";
    public PacketId Id => PacketId.RcPlayerAttrsSet;

    /// <summary>
    /// The JSON text is forwarded as a raw string; it is not parsed or validated here.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Account);
        writer.WriteString(Json);
    }

    public void Deserialize(PacketReader reader)
    {
        Account = reader.ReadString();
        Json = reader.ReadString();
    }
}

/// <summary>GET the account's explicit rights (the prototype <c>account.rights</c> table): what the grant
/// UI edits. The record stores EXPLICIT words only (folder access is derived); SET reports unknown words.</summary>
public sealed class RcAccountRightsGetPacket : IPacket
{
    public string Account = "";
    public PacketId Id => PacketId.RcAccountRightsGet;

    public void Serialize(PacketWriter writer) => writer.WriteString(Account);
    public void Deserialize(PacketReader reader) => Account = reader.ReadString();
}

/// <summary>Reply to GET/SET: normalised granted words + the file's per-root folder ACLs as display lines.</summary>
public sealed class RcAccountRightsDataPacket : IPacket
{
    public string Account = "";
    public bool HasRecord;                                 // the account row exists (else console-only)
    public List<(string Word, bool Known)> Rights = [];    // .rights: normalised word + catalog hit
    public List<string> FolderLines = [];                  // file order: "toolkit acl=owner x:bcfdapx mod callExclusive:…"
    public PacketId Id => PacketId.RcAccountRightsData;

    /// <summary>
    /// Layout is Account, HasRecord, a VarInt rights count, then each word followed by its Known
    /// bool, then a VarInt folder-line count and the lines in order.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Account);
        writer.WriteBool(HasRecord);
        writer.WriteVarInt(Rights.Count);
        foreach (var (w, k) in Rights) { writer.WriteString(w); writer.WriteBool(k); }
        writer.WriteVarInt(FolderLines.Count);
        foreach (string l in FolderLines) writer.WriteString(l);
    }

    public void Deserialize(PacketReader reader)
    {
        Account = reader.ReadString();
        HasRecord = reader.ReadBool();
        int n = reader.ReadVarInt();
        if (n < 0 || n > reader.Remaining) throw new InvalidDataException($"Invalid rights count {n}.");
        Rights = new List<(string, bool)>(n);
        // The word is read into a local before its Known flag so the tuple follows the write
        // order, word first and bool second.
        for (int i = 0; i < n; i++) { string w = reader.ReadString(); Rights.Add((w, reader.ReadBool())); }
        int m = reader.ReadVarInt();
        // This second count is checked against what remains after all rights entries were
        // consumed, so it bounds only the folder-line section.
        if (m < 0 || m > reader.Remaining) throw new InvalidDataException($"Invalid folder line count {m}.");
        FolderLines = new List<string>(m);
        for (int i = 0; i < m; i++) FolderLines.Add(reader.ReadString());
    }
}

/// <summary>SET replaces the account's EXPLICIT rights array from the grant UI's checked rows; folder ACLs
/// ride along unchanged (echoed back in the reply — the caller round-trips them through this field).</summary>
public sealed class RcAccountRightsSetPacket : IPacket
{
    public string Account = "";
    public List<string> Granted = [];        // normalised right WORDS from the catalog
    public List<string> FolderLines = [];    // passthrough ACL lines (from the last GET)
    public PacketId Id => PacketId.RcAccountRightsSet;

    /// <summary>
    /// Same shape as RcAccountRightsDataPacket, minus the HasRecord flag and the per-word Known
    /// bools.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Account);
        writer.WriteVarInt(Granted.Count);
        foreach (string w in Granted) writer.WriteString(w);
        writer.WriteVarInt(FolderLines.Count);
        foreach (string l in FolderLines) writer.WriteString(l);
    }

    public void Deserialize(PacketReader reader)
    {
        Account = reader.ReadString();
        int n = reader.ReadVarInt();
        if (n < 0 || n > reader.Remaining) throw new InvalidDataException($"Invalid granted count {n}.");
        Granted = new List<string>(n);
        for (int i = 0; i < n; i++) Granted.Add(reader.ReadString());
        int m = reader.ReadVarInt();
        // As with the rights, a bad folder-line count throws before any list is sized from it.
        if (m < 0 || m > reader.Remaining) throw new InvalidDataException($"Invalid folder line count {m}.");
        FolderLines = new List<string>(m);
        for (int i = 0; i < m; i++) FolderLines.Add(reader.ReadString());
    }
}

/// <summary>Request the SERVER's database NAMES. The console's own dbms (prototype "current
/// dbms") may differ from what the server has imported — the object pane asks, the reply rules.</summary>
public sealed class RcSqlDbListGetPacket : IPacket
{
    public PacketId Id => PacketId.RcSqlDbListGet;
    /// <summary>
    /// Both methods are empty; the request is the packet id alone.
    /// </summary>
    public void Serialize(PacketWriter writer) { }
    public void Deserialize(PacketReader reader) { }
}

public sealed class RcSqlDbListPacket : IPacket
{
    public List<string> Names = [];
    public PacketId Id => PacketId.RcSqlDbList;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteVarInt(Names.Count);
        foreach (var n in Names) writer.WriteString(n);
    }

    public void Deserialize(PacketReader reader)
    {
        int n = reader.ReadVarInt();
        if (n < 0 || n > reader.Remaining) throw new InvalidDataException($"Invalid name count {n}.");
        Names = new List<string>(n);
        for (int i = 0; i < n; i++) Names.Add(reader.ReadString());
    }
}

public sealed class RcSqlSchemaGetPacket : IPacket
{
    public string Db = "";
    public PacketId Id => PacketId.RcSqlSchemaGet;

    public void Serialize(PacketWriter writer) => writer.WriteString(Db);
    public void Deserialize(PacketReader reader) => Db = reader.ReadString();
}

public sealed class RcSqlSchemaDataPacket : IPacket
{
    public string Db = "", SchemaJson = "";
    public PacketId Id => PacketId.RcSqlSchemaData;

    public void Serialize(PacketWriter writer) { writer.WriteString(Db); writer.WriteString(SchemaJson); }
    public void Deserialize(PacketReader reader) { Db = reader.ReadString(); SchemaJson = reader.ReadString(); }
}

public sealed class RcSqlExecPacket : IPacket
{
    public uint RequestId;
    public string Db = "", Sql = "";
    public PacketId Id => PacketId.RcSqlExec;

    /// <summary>
    /// RequestId goes first. RcSqlResultPacket also puts a RequestId first, so a result can be
    /// paired with the exec that carries the same number.
    /// </summary>
    public void Serialize(PacketWriter writer) { writer.WriteUInt32(RequestId); writer.WriteString(Db); writer.WriteString(Sql); }
    public void Deserialize(PacketReader reader) { RequestId = reader.ReadUInt32(); Db = reader.ReadString(); Sql = reader.ReadString(); }
}

public sealed class RcSqlResultPacket : IPacket
{
    public uint RequestId;
    public string Db = "";
    public bool Ok;
    public string Error = "", ResultJson = "";
    public PacketId Id => PacketId.RcSqlResult;

    /// <summary>
    /// Error and ResultJson are both always written, whatever Ok holds, so the layout is fixed and
    /// the reader never branches on the flag.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(RequestId);
        writer.WriteString(Db);
        writer.WriteBool(Ok);
        writer.WriteString(Error);
        writer.WriteString(ResultJson);
    }

    public void Deserialize(PacketReader reader)
    {
        RequestId = reader.ReadUInt32();
        Db = reader.ReadString();
        Ok = reader.ReadBool();
        Error = reader.ReadString();
        ResultJson = reader.ReadString();
    }
}

public sealed class RcSqlDbCreatePacket : IPacket
{
    public string Name = "";
    public PacketId Id => PacketId.RcSqlDbCreate;

    /// <summary>
    /// Create and delete each carry only a database name string and share the same one-field
    /// layout.
    /// </summary>
    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

public sealed class RcSqlDbDeletePacket : IPacket
{
    public string Name = "";
    public PacketId Id => PacketId.RcSqlDbDelete;

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}
