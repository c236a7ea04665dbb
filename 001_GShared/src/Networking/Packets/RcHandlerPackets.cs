/*
 * Defines the wire format for remote-control messages: log lines, chat, commands, the player list
 * and player updates, admin actions, file browsing and transfer, server options and folder config.
 * Each packet class pairs a fixed Id with a Serialize and a Deserialize that write and read the
 * same fields in the same order, so any field change must be made in both methods. Lists go out as
 * a VarInt count followed by that many entries, and Deserialize replaces the list instead of
 * appending to it. RcPlayerInfo is not a packet; the player list and player update packets embed
 * it. File transfer packets are tied together by a shared TransferId field.
 */
using System;
using System.Collections.Generic;

namespace GShared.Networking.Packets
{
    public sealed class RcLogPacket : IPacket
    {
        public PacketId Id => PacketId.RcLog;

        /// <summary>
        /// Each entry pairs a 64-bit time value with one line of text; the unit of the time value
        /// is not fixed by this class.
        /// </summary>
        public List<(long Time, string Line)> Lines = new();

        public void Serialize(PacketWriter writer)
        {
            // Count first, then the pairs. For example, two lines go out as VarInt 2, Int64,
            // string, Int64, string.
            writer.WriteVarInt(Lines.Count);
            foreach (var (time, line) in Lines)
            {
                writer.WriteInt64(time);
                writer.WriteString(line);
            }
        }

        public void Deserialize(PacketReader reader)
        {
            var count = reader.ReadVarInt();
            // A fresh list is built so a reused instance does not keep earlier lines. A count of
            // zero leaves it empty.
            Lines = new List<(long, string)>();
            for (int i = 0; i < count; i++)
                Lines.Add((reader.ReadInt64(), reader.ReadString()));
        }
    }

    public sealed class RcChatPacket : IPacket
    {
        public PacketId Id => PacketId.RcChat;

        public string Account = "";
        public string Text = "";

        /// <summary>
        /// Account is written before Text, and Deserialize reads them in that same order.
        /// </summary>
        public void Serialize(PacketWriter writer) { writer.WriteString(Account); writer.WriteString(Text); }
        public void Deserialize(PacketReader reader) { Account = reader.ReadString(); Text = reader.ReadString(); }
    }

    public sealed class RcCommandPacket : IPacket
    {
        public PacketId Id => PacketId.RcCommand;

        public string Command = "";

        public void Serialize(PacketWriter writer) => writer.WriteString(Command);
        public void Deserialize(PacketReader reader) => Command = reader.ReadString();
    }

    /// <summary>
    /// One online player as the remote-control player list shows it.
    /// </summary>
    public sealed class RcPlayerInfo
    {
        /// <summary>
        /// These fields are serialized in declaration order, and both the list packet and the
        /// update packet rely on that layout.
        /// </summary>
        public uint PlayerId;
        public string Account = "";
        public string Nick = "";
        public string LevelName = "";
        public float X;
        public float Y;

        /// <summary>
        /// No length or count is written, so a reader must call Deserialize on this class to
        /// consume exactly these six fields.
        /// </summary>
        public void Serialize(PacketWriter writer)
        {
            writer.WriteUInt32(PlayerId);
            writer.WriteString(Account);
            writer.WriteString(Nick);
            writer.WriteString(LevelName);
            writer.WriteSingle(X);
            writer.WriteSingle(Y);
        }

        public void Deserialize(PacketReader reader)
        {
            PlayerId = reader.ReadUInt32();
            Account = reader.ReadString();
            Nick = reader.ReadString();
            LevelName = reader.ReadString();
            X = reader.ReadSingle();
            Y = reader.ReadSingle();
        }
    }

    public sealed class RcPlayerListPacket : IPacket
    {
        public PacketId Id => PacketId.RcPlayerList;

        public List<RcPlayerInfo> Players = new();

        public void Serialize(PacketWriter writer)
        {
            // Entries follow the count back to back with no per-entry length. If one entry is read
            // wrong, every entry after it is misaligned.
            writer.WriteVarInt(Players.Count);
            foreach (var p in Players)
                p.Serialize(writer);
        }

        public void Deserialize(PacketReader reader)
        {
            var count = reader.ReadVarInt();
            Players = new List<RcPlayerInfo>();
            for (int i = 0; i < count; i++)
            {
                var p = new RcPlayerInfo();
                p.Deserialize(reader);
                Players.Add(p);
            }
        }
    }

    public sealed class RcPlayerUpdatePacket : IPacket
    {
        public PacketId Id => PacketId.RcPlayerUpdate;

        /// <summary>
        /// Kind goes out first as one byte, and its value decides how much of Player follows.
        /// </summary>
        public RcPlayerUpdateKind Kind;
        public RcPlayerInfo Player = new();

        public void Serialize(PacketWriter writer)
        {
            writer.WriteByte((byte)Kind);
            // A Leave update sends only the player id. Every other kind sends the full record.
            if (Kind == RcPlayerUpdateKind.Leave)
            {
                writer.WriteUInt32(Player.PlayerId);
            }
            else
            {
                Player.Serialize(writer);
            }
        }

        public void Deserialize(PacketReader reader)
        {
            // Any byte other than Leave takes the full-record branch, including values that match
            // no named member.
            Kind = (RcPlayerUpdateKind)reader.ReadByte();
            // A new record is created so that after a Leave, Account, Nick and LevelName are empty
            // and X and Y are zero, with no stale values left over.
            Player = new RcPlayerInfo();
            if (Kind == RcPlayerUpdateKind.Leave)
                Player.PlayerId = reader.ReadUInt32();
            else
                Player.Deserialize(reader);
        }
    }

    public sealed class RcPlayerAdminPacket : IPacket
    {
        public PacketId Id => PacketId.RcPlayerAdmin;

        /// <summary>
        /// All six fields are written for every Action, so unused arguments still go out as empty
        /// strings or zeros.
        /// </summary>
        public uint TargetPlayerId;
        public RcAdminAction Action;
        public string Arg1 = "";
        public string Arg2 = "";
        public float X;
        public float Y;

        public void Serialize(PacketWriter writer)
        {
            writer.WriteUInt32(TargetPlayerId);
            writer.WriteByte((byte)Action);
            writer.WriteString(Arg1);
            writer.WriteString(Arg2);
            writer.WriteSingle(X);
            writer.WriteSingle(Y);
        }

        public void Deserialize(PacketReader reader)
        {
            TargetPlayerId = reader.ReadUInt32();
            Action = (RcAdminAction)reader.ReadByte();
            Arg1 = reader.ReadString();
            Arg2 = reader.ReadString();
            X = reader.ReadSingle();
            Y = reader.ReadSingle();
        }
    }

    public sealed class RcFileListPacket : IPacket
    {
        public PacketId Id => PacketId.RcFileList;

        public string Path = "";

        /// <summary>
        /// The only payload is the path of the directory to list.
        /// </summary>
        public void Serialize(PacketWriter writer) => writer.WriteString(Path);
        public void Deserialize(PacketReader reader) => Path = reader.ReadString();
    }

    public sealed class RcFileListResponsePacket : IPacket
    {
        public PacketId Id => PacketId.RcFileListResponse;

        /// <summary>
        /// Path is sent back ahead of the entries.
        /// </summary>
        public string Path = "";
        /// <summary>
        /// Each entry records whether it is a directory along with two 64-bit values for size and
        /// modification time.
        /// </summary>
        public List<(string Name, bool IsDir, long Size, long Modified)> Entries = new();

        public void Serialize(PacketWriter writer)
        {
            writer.WriteString(Path);
            writer.WriteVarInt(Entries.Count);
            // Each entry is written as name, directory flag, size and modified, the same order the
            // reader uses.
            foreach (var (name, isDir, size, modified) in Entries)
            {
                writer.WriteString(name);
                writer.WriteBool(isDir);
                writer.WriteInt64(size);
                writer.WriteInt64(modified);
            }
        }

        public void Deserialize(PacketReader reader)
        {
            Path = reader.ReadString();
            var count = reader.ReadVarInt();
            // As with the other lists, the incoming entries replace the earlier contents instead
            // of being added to them.
            Entries = new List<(string, bool, long, long)>();
            for (int i = 0; i < count; i++)
            {
                var name = reader.ReadString();
                var isDir = reader.ReadBool();
                var size = reader.ReadInt64();
                var modified = reader.ReadInt64();
                Entries.Add((name, isDir, size, modified));
            }
        }
    }

    public sealed class RcFileGetPacket : IPacket
    {
        public PacketId Id => PacketId.RcFileGet;

        public string Path = "";

        public void Serialize(PacketWriter writer) => writer.WriteString(Path);
        public void Deserialize(PacketReader reader) => Path = reader.ReadString();
    }

    public sealed class RcFileBeginPacket : IPacket
    {
        public PacketId Id => PacketId.RcFileBegin;

        public uint TransferId;
        public string Path = "";
        public long TotalSize;
        /// <summary>
        /// Defaults to an empty array rather than null, so a new packet always has an array to hand
        /// to WriteBytes.
        /// </summary>
        public byte[] Sha256 = Array.Empty<byte>();

        public void Serialize(PacketWriter writer)
        {
            writer.WriteUInt32(TransferId);
            writer.WriteString(Path);
            writer.WriteInt64(TotalSize);
            // The hash is written last, after the size, and is read back in that position.
            writer.WriteBytes(Sha256);
        }

        public void Deserialize(PacketReader reader)
        {
            TransferId = reader.ReadUInt32();
            Path = reader.ReadString();
            TotalSize = reader.ReadInt64();
            Sha256 = reader.ReadBytes();
        }
    }

    public sealed class RcFileChunkPacket : IPacket
    {
        public PacketId Id => PacketId.RcFileChunk;

        public uint TransferId;
        /// <summary>
        /// The chunk carries only the transfer id and its bytes, with no offset or index.
        /// </summary>
        public byte[] Data = Array.Empty<byte>();

        public void Serialize(PacketWriter writer)
        {
            writer.WriteUInt32(TransferId);
            writer.WriteBytes(Data);
        }

        public void Deserialize(PacketReader reader)
        {
            TransferId = reader.ReadUInt32();
            Data = reader.ReadBytes();
        }
    }

    public sealed class RcFileCompletePacket : IPacket
    {
        public PacketId Id => PacketId.RcFileComplete;

        /// <summary>
        /// Only the id is sent, which names the transfer it ends.
        /// </summary>
        public uint TransferId;

        public void Serialize(PacketWriter writer) => writer.WriteUInt32(TransferId);
        public void Deserialize(PacketReader reader) => TransferId = reader.ReadUInt32();
    }

    public sealed class RcFilePutBeginPacket : IPacket
    {
        public PacketId Id => PacketId.RcFilePutBegin;

        public uint TransferId;
        public string Path = "";
        /// <summary>
        /// Unlike RcFileBeginPacket, this start packet carries no hash, only id, path and size.
        /// </summary>
        public long TotalSize;

        public void Serialize(PacketWriter writer)
        {
            writer.WriteUInt32(TransferId);
            writer.WriteString(Path);
            writer.WriteInt64(TotalSize);
        }

        public void Deserialize(PacketReader reader)
        {
            TransferId = reader.ReadUInt32();
            Path = reader.ReadString();
            TotalSize = reader.ReadInt64();
        }
    }

    public sealed class RcFileOpResultPacket : IPacket
    {
        public PacketId Id => PacketId.RcFileOpResult;

        /// <summary>
        /// Op is written as a single byte, and Deserialize casts the byte back without checking it.
        /// </summary>
        public RcFileOp Op;
        public string Path = "";
        public bool Ok;
        /// <summary>
        /// Error is always written, even when Ok is true, so a successful result still carries a
        /// string.
        /// </summary>
        public string Error = "";

        public void Serialize(PacketWriter writer)
        {
            writer.WriteByte((byte)Op);
            writer.WriteString(Path);
            writer.WriteBool(Ok);
            writer.WriteString(Error);
        }

        public void Deserialize(PacketReader reader)
        {
            Op = (RcFileOp)reader.ReadByte();
            Path = reader.ReadString();
            Ok = reader.ReadBool();
            Error = reader.ReadString();
        }
    }

    public sealed class RcFileDeletePacket : IPacket
    {
        public PacketId Id => PacketId.RcFileDelete;

        public string Path = "";

        public void Serialize(PacketWriter writer) => writer.WriteString(Path);
        public void Deserialize(PacketReader reader) => Path = reader.ReadString();
    }

    public sealed class RcFileRenamePacket : IPacket
    {
        public PacketId Id => PacketId.RcFileRename;

        /// <summary>
        /// The source path goes out first and the destination second, and Deserialize reads them in
        /// that order.
        /// </summary>
        public string FromPath = "";
        public string ToPath = "";

        public void Serialize(PacketWriter writer)
        {
            writer.WriteString(FromPath);
            writer.WriteString(ToPath);
        }

        public void Deserialize(PacketReader reader)
        {
            FromPath = reader.ReadString();
            ToPath = reader.ReadString();
        }
    }

    public sealed class RcServerOptionsGetPacket : IPacket
    {
        public PacketId Id => PacketId.RcServerOptionsGet;
        /// <summary>
        /// Both methods are empty, so the Id alone makes up the request.
        /// </summary>
        public void Serialize(PacketWriter writer) { }
        public void Deserialize(PacketReader reader) { }
    }

    /// <summary>
    /// The reply to RcServerOptionsGetPacket, in the same JSON form RcServerOptionsSetPacket sends.
    /// </summary>
    public sealed class RcServerOptionsDataPacket : IPacket
    {
        public PacketId Id => PacketId.RcServerOptionsData;

        /// <summary>
        /// The JSON is carried as one opaque string; this class neither parses nor checks it.
        /// </summary>
        public string Json = "";

        public void Serialize(PacketWriter writer) => writer.WriteString(Json);
        public void Deserialize(PacketReader reader) => Json = reader.ReadString();
    }

    public sealed class RcServerOptionsSetPacket : IPacket
    {
        public PacketId Id => PacketId.RcServerOptionsSet;

        /// <summary>
        /// Uses the same single-string layout as RcServerOptionsDataPacket.
        /// </summary>
        public string Json = "";

        public void Serialize(PacketWriter writer) => writer.WriteString(Json);
        public void Deserialize(PacketReader reader) => Json = reader.ReadString();
    }

    public sealed class RcFolderConfigGetPacket : IPacket
    {
        public PacketId Id => PacketId.RcFolderConfigGet;
        /// <summary>
        /// There is no payload here either; the Id alone is the request.
        /// </summary>
        public void Serialize(PacketWriter writer) { }
        public void Deserialize(PacketReader reader) { }
    }

    public sealed class RcFolderConfigDataPacket : IPacket
    {
        public PacketId Id => PacketId.RcFolderConfigData;

        /// <summary>
        /// The config is sent as one raw string, in the same layout as the set packet below.
        /// </summary>
        public string Text = "";

        public void Serialize(PacketWriter writer) => writer.WriteString(Text);
        public void Deserialize(PacketReader reader) => Text = reader.ReadString();
    }

    public sealed class RcFolderConfigSetPacket : IPacket
    {
        public PacketId Id => PacketId.RcFolderConfigSet;

        /// <summary>
        /// The whole text goes in a single WriteString call, so its size depends on what that
        /// writer allows.
        /// </summary>
        public string Text = "";

        public void Serialize(PacketWriter writer) => writer.WriteString(Text);
        public void Deserialize(PacketReader reader) => Text = reader.ReadString();
    }
}
