/*
 * Converts LevelData to and from the versioned GLVL byte layout and provides raw-deflate helpers
 * for it. Encode validates the level, then writes a header, each tile layer and the collision map
 * as run-length streams, and then NPC and link records. Decode reads the same fields in the same
 * order, checks each one and accepts versions 1 through 3, where older versions lack later
 * sections. Compress and Decompress are separate from Encode and Decode, so a caller must keep the
 * raw length next to the deflated bytes.
 */
using System.Buffers;
using System.IO.Compression;
using GShared.Networking;

namespace GShared.Levels;

public static class LevelCodec
{
    static readonly byte[] Magic = "GLVL"u8.ToArray();

    /// <summary>
    /// Each newer version only appends a section (collision in 2, links in 3), which is why Decode
    /// can still read every version from MinVersion up.
    /// </summary>
    public const byte Version = 3;
    const byte MinVersion = 1;            // oldest still accepted on read
    const byte LinkFlagKeepX = 0x01;      // link rows: keep the player's X on arrival
    const byte LinkFlagKeepY = 0x02;      // link rows: keep the player's Y on arrival

    /// <summary>
    /// The count shares its 16 bits with the fill flag, so a run longer than 32767 is split across
    /// several packets.
    /// </summary>
    const int MaxPacketCount = 0x7fff; // bit 15 marks a fill packet
    const int MaxCollisionPacketCount = 0x7f; // bit 7 marks a fill packet

    public static byte[] Encode(LevelData level)
    {
        // Checking before any byte is written means an invalid level throws instead of yielding a
        // file Decode would refuse; it also makes the byte and ushort count casts below lossless.
        Validate(level);

        using PacketWriter raw = new();
        foreach (byte b in Magic)
            raw.WriteByte(b);
        raw.WriteByte(Version);
        // Decode refuses any nonzero value here.
        raw.WriteByte(0); // flags
        raw.WriteUInt16(level.Width);
        raw.WriteUInt16(level.Height);
        raw.WriteByte((byte)level.Layers.Count);
        raw.WriteUInt16(level.TilesetWidthTiles);
        raw.WriteUInt16(level.TilesetHeightTiles);
        raw.WriteString(level.TilesetHint);

        // The sections have no tags, so layers, collision, NPCs and links must stay in exactly the
        // order Decode reads them back.
        foreach (ushort[] layer in level.Layers)
            raw.WriteBytes(EncodeRle(layer));

        // A level without a collision map in memory is written with the implicit
        // filled map, so the file always carries one.
        byte[] collision = level.Collision.Length != 0 ? level.Collision : FilledCollision(level.Width * level.Height);
        raw.WriteBytes(EncodeCollisionRle(collision));

        raw.WriteUInt16((ushort)level.Npcs.Count);
        foreach (NpcData npc in level.Npcs)
        {
            raw.WriteString(npc.Image);
            raw.WriteSingle(npc.X);
            raw.WriteSingle(npc.Y);
            raw.WriteString(npc.ClientScript);
            raw.WriteString(npc.ServerScript);
        }

        raw.WriteUInt16((ushort)level.Links.Count);
        foreach (LevelLink link in level.Links)
        {
            raw.WriteString(link.DestLevel);
            raw.WriteUInt16(link.X);
            raw.WriteUInt16(link.Y);
            raw.WriteUInt16(link.W);
            raw.WriteUInt16(link.H);
            // KeepX sets bit 0 and KeepY sets bit 1, so both together give 0x03.
            raw.WriteByte((byte)((link.KeepX ? LinkFlagKeepX : 0) | (link.KeepY ? LinkFlagKeepY : 0)));
            raw.WriteSingle(link.DestX);
            raw.WriteSingle(link.DestY);
        }

        // The result is not compressed; Compress is a separate step.
        return raw.ToArray();
    }

    public static LevelData Decode(byte[] data)
    {
        using PacketReader r = new(data, 0, data.Length);

        // Checking Remaining before each read means input shorter than the magic fails with the
        // bad-magic message.
        foreach (byte b in Magic)
            if (r.Remaining == 0 || r.ReadByte() != b)
                throw new InvalidDataException("Not a GLVL file (bad magic).");

        byte version = r.ReadByte();
        if (version is < MinVersion or > Version)
            throw new InvalidDataException($"Unsupported GLVL version {version} (expected {MinVersion}-{Version}).");
        byte flags = r.ReadByte();
        if (flags != 0)
            throw new InvalidDataException($"Unsupported GLVL flags 0x{flags:X2} (expected 0).");

        LevelData level = new()
        {
            Width = r.ReadUInt16(),
            Height = r.ReadUInt16(),
        };
        byte layerCount = r.ReadByte();
        level.TilesetWidthTiles = r.ReadUInt16();
        level.TilesetHeightTiles = r.ReadUInt16();
        level.TilesetHint = r.ReadString();

        // These repeat Validate's limits before any tile array is allocated, so a corrupt header
        // cannot request more than MaxTileCount tiles; the long product keeps 65535x65535 from
        // overflowing int.
        if (level.Width == 0 || level.Height == 0)
            throw new InvalidDataException("Level dimensions must be at least 1x1.");
        if ((long)level.Width * level.Height > LevelData.MaxTileCount)
            throw new InvalidDataException($"Level {level.Width}x{level.Height} exceeds {LevelData.MaxTileCount} tiles.");
        if (layerCount == 0)
            throw new InvalidDataException("Level must have at least one layer.");
        if (level.TilesetWidthTiles == 0 || level.TilesetHeightTiles == 0)
            throw new InvalidDataException("Tileset dimensions must be at least 1x1 tiles.");

        // This fits in int because the check above caps it at MaxTileCount.
        int tileCount = level.Width * level.Height;
        int maxTileId = level.TilesetWidthTiles * level.TilesetHeightTiles;
        // Each layer must expand to exactly tileCount tiles, and DecodeRle checks every id against
        // the tileset size as it reads.
        for (int l = 0; l < layerCount; l++)
            level.Layers.Add(DecodeRle(r.ReadBytes(), tileCount, maxTileId));

        // v1 predates the collision map, so a v1 level walks as fully open.
        level.Collision = version >= 2 ? DecodeCollisionRle(r.ReadBytes(), tileCount) : FilledCollision(tileCount);

        ushort npcCount = r.ReadUInt16();
        for (int i = 0; i < npcCount; i++)
        {
            level.Npcs.Add(new NpcData
            {
                Image = r.ReadString(),
                X = r.ReadSingle(),
                Y = r.ReadSingle(),
                ClientScript = r.ReadString(),
                ServerScript = r.ReadString(),
            });
        }

        // v3 adds level links after the NPCs; v1/v2 levels simply have none.
        if (version >= 3)
        {
            ushort linkCount = r.ReadUInt16();
            for (int i = 0; i < linkCount; i++)
            {
                LevelLink link = new()
                {
                    DestLevel = r.ReadString(),
                    X = r.ReadUInt16(),
                    Y = r.ReadUInt16(),
                    W = r.ReadUInt16(),
                    H = r.ReadUInt16(),
                };
                // Flag bits other than 0x01 and 0x02 are ignored.
                byte linkFlags = r.ReadByte();
                link.KeepX = (linkFlags & LinkFlagKeepX) != 0;
                link.KeepY = (linkFlags & LinkFlagKeepY) != 0;
                link.DestX = r.ReadSingle();
                link.DestY = r.ReadSingle();
                // Each link is checked against the map size already read, and its index is
                // reported in any error.
                ValidateLink(link, i, level.Width, level.Height);
                level.Links.Add(link);
            }
        }

        // Leftover bytes mean the content does not match the declared version, so the whole level
        // is refused.
        if (r.Remaining != 0)
            throw new InvalidDataException($"{r.Remaining} trailing bytes at end of level.");

        return level;
    }

    /// <summary>
    /// Raw deflate. The decompressed size is not stored in the result, which is why
    /// <see cref="Decompress"/> needs it.
    /// </summary>
    public static byte[] Compress(byte[] raw)
    {
        using MemoryStream ms = new();
        // The inner using disposes the DeflateStream first, which flushes its final block into ms;
        // leaveOpen keeps ms usable for ToArray afterwards.
        using (DeflateStream ds = new(ms, CompressionLevel.Optimal, leaveOpen: true))
            ds.Write(raw);
        return ms.ToArray();
    }

    public static byte[] Decompress(byte[] deflated, int rawSize)
    {
        if (rawSize < 0)
            throw new InvalidDataException($"Invalid raw size {rawSize}.");

        // A rawSize of 0 gives an empty array, skips the loop and still requires the deflated
        // stream to be empty.
        byte[] result = new byte[rawSize];
        using MemoryStream ms = new(deflated, false);
        using DeflateStream ds = new(ms, CompressionMode.Decompress);

        int total = 0;
        int n;
        // Read may return fewer bytes than requested, so the loop keeps reading until rawSize
        // bytes have arrived or Read returns 0 at end of stream.
        while (total < rawSize && (n = ds.Read(result, total, rawSize - total)) > 0)
            total += n;
        if (total != rawSize)
            throw new InvalidDataException($"Deflated level inflated to {total} bytes, expected {rawSize}.");
        // Any byte beyond rawSize means the declared size is too small, so the data is rejected
        // rather than silently truncated.
        if (ds.ReadByte() != -1)
            throw new InvalidDataException($"Deflated level inflated past the declared {rawSize} bytes.");
        return result;
    }

    /// <summary>
    /// Applies to an in-memory level the rules Decode applies to input, plus the count limits of
    /// the byte and ushort count fields Encode writes.
    /// </summary>
    static void Validate(LevelData level)
    {
        if (level.Width == 0 || level.Height == 0)
            throw new InvalidDataException("Level dimensions must be at least 1x1.");
        if ((long)level.Width * level.Height > LevelData.MaxTileCount)
            throw new InvalidDataException($"Level {level.Width}x{level.Height} exceeds {LevelData.MaxTileCount} tiles.");
        if (level.Layers.Count is > byte.MaxValue or 0)
            throw new InvalidDataException($"Layer count {level.Layers.Count} must be 1-{byte.MaxValue}.");
        if (level.TilesetWidthTiles == 0 || level.TilesetHeightTiles == 0)
            throw new InvalidDataException("Tileset dimensions must be at least 1x1 tiles.");
        if (level.Npcs.Count > ushort.MaxValue)
            throw new InvalidDataException($"NPC count {level.Npcs.Count} exceeds {ushort.MaxValue}.");
        if (level.Links.Count > ushort.MaxValue)
            throw new InvalidDataException($"Link count {level.Links.Count} exceeds {ushort.MaxValue}.");
        for (int i = 0; i < level.Links.Count; i++)
            ValidateLink(level.Links[i], i, level.Width, level.Height);

        int tileCount = level.Width * level.Height;

        // An empty collision map is allowed; otherwise it must cover every tile,
        // with every type at least 1.
        if (level.Collision.Length != 0)
        {
            if (level.Collision.Length != tileCount)
                throw new InvalidDataException($"Collision has {level.Collision.Length} tiles, expected {tileCount}.");
            foreach (byte type in level.Collision)
                if (type == 0)
                    throw new InvalidDataException("Collision type 0 is invalid; types start at 1.");
        }

        int maxTileId = level.TilesetWidthTiles * level.TilesetHeightTiles;
        for (int l = 0; l < level.Layers.Count; l++)
        {
            if (level.Layers[l].Length != tileCount)
                throw new InvalidDataException($"Layer {l} has {level.Layers[l].Length} tiles, expected {tileCount}.");
            // EmptyTile passes whatever the tileset size is; otherwise, for example, an 8x4
            // tileset holds 32 tiles and allows ids 0 to 31.
            foreach (ushort id in level.Layers[l])
                if (id != LevelData.EmptyTile && id >= maxTileId)
                    throw new InvalidDataException($"Layer {l} contains tile id {id}, tileset holds {maxTileId} tiles.");
        }
    }

    // Encode run-length encodes the tile stream: each packet is a 2-byte count (bit 15 set =
    // fill (RLE) packet, otherwise a literal run) followed by the run's value(s).
    // Minimum run length is 2, so an isolated tile stays in the literal packet.
    static byte[] EncodeRle(ushort[] tiles)
    {
        using PacketWriter writer = new();
        // literalStart and literalCount mark the pending stretch of isolated tiles, which
        // FlushLiteral writes out before every fill packet and once at the end.
        int literalStart = 0, literalCount = 0;

        void FlushLiteral()
        {
            while (literalCount > 0)
            {
                // A pending literal stretch longer than 32767 tiles is written as several literal
                // packets, each with its own count.
                int count = Math.Min(literalCount, MaxPacketCount);
                writer.WriteUInt16((ushort)count);
                for (int i = 0; i < count; i++)
                    writer.WriteUInt16(tiles[literalStart + i]);
                literalStart += count;
                literalCount -= count;
            }
        }

        for (int i = 0; i < tiles.Length;)
        {
            int run = 1;
            // This counts how many tiles in a row equal tiles[i], so run is at least 1.
            for (; i + run < tiles.Length && tiles[i + run] == tiles[i]; run++) { }

            // For example, [5,5,5,7,8,9,9] becomes fill 0x8003 with 5, then literal count 2 with 7
            // and 8 (flushed when the run of 9s starts), then fill 0x8002 with 9.
            if (run >= 2)
            {
                FlushLiteral();
                int remaining = run;
                while (remaining > 0)
                {
                    int count = Math.Min(remaining, MaxPacketCount);
                    // A run of 40000 becomes 0x8000|32767 and then 0x8000|7233, each followed by
                    // the same tile value.
                    writer.WriteUInt16((ushort)(0x8000 | count));
                    writer.WriteUInt16(tiles[i]);
                    remaining -= count;
                }
            }
            else
            {
                if (literalCount == 0) // first literal of a run remembers where it started
                    literalStart = i;

                literalCount++;
            }

            // Skipping the whole run means each tile is examined once.
            i += run;
        }

        // This writes any isolated tiles left at the end of the layer.
        FlushLiteral();

        return writer.ToArray();
    }

    // Decode the run-length-encoded tile stream and expand to full tile indexes
    static ushort[] DecodeRle(byte[] stream, int expectedTiles, int maxTileId)
    {
        ushort[] tiles = new ushort[expectedTiles];
        int idx = 0;

        using PacketReader reader = new(stream, 0, stream.Length);
        while (reader.Remaining > 0)
        {
            // Every packet holds at least a 2-byte count and one 2-byte value, hence 4.
            if (reader.Remaining < 4)
                throw new InvalidDataException("Truncated RLE packet.");

            ushort countField = reader.ReadUInt16();
            // The mask strips the fill flag and leaves the run length.
            int count = countField & MaxPacketCount;
            if (count == 0)
                throw new InvalidDataException("RLE packet with zero count.");
            // This is checked before anything is written, so neither Array.Fill nor the literal
            // loop can go past the array.
            if (idx + count > expectedTiles)
                throw new InvalidDataException($"RLE stream produces more than {expectedTiles} tiles.");

            // Fill packets: one tile value repeated count times
            if ((countField & 0x8000) != 0) 
            {
                ushort tile = ReadTileId(reader, maxTileId);
                Array.Fill(tiles, tile, idx, count);
                idx += count;
            }

            // Literal packets: count tile values follow directly
            else 
            {
                // A literal packet carries count values of two bytes each.
                if (reader.Remaining < count * 2)
                    throw new InvalidDataException("Truncated RLE literal packet.");

                for (int i = 0; i < count; i++)
                    tiles[idx + i] = ReadTileId(reader, maxTileId);

                idx += count;
            }
        }

        // A stream that ends early would leave zeros at the end of the array, so it is rejected
        // instead.
        if (idx != expectedTiles)
            throw new InvalidDataException($"RLE stream produced {idx} tiles, expected {expectedTiles}.");

        return tiles;
    }

    // Level links are validated at the codec boundary, like every other level field:
    // a link needs a destination, a non-empty rect inside the map and a finite
    // destination position.
    static void ValidateLink(LevelLink link, int index, int width, int height)
    {
        if (link.DestLevel.Length == 0)
            throw new InvalidDataException($"Link {index} has no destination level.");
        if (link.W == 0 || link.H == 0)
            throw new InvalidDataException($"Link {index} has an empty {link.W}x{link.H} rect.");
        // ushort operands widen to int, so X + W cannot wrap; a rect ending exactly on the edge is
        // allowed, for example X 60 and W 4 in a 64-wide level.
        if (link.X + link.W > width || link.Y + link.H > height)
            throw new InvalidDataException($"Link {index} rect ({link.X},{link.Y} {link.W}x{link.H}) exceeds the {width}x{height} level.");
        // NaN and infinity are refused for both coordinates.
        if (!float.IsFinite(link.DestX) || !float.IsFinite(link.DestY))
            throw new InvalidDataException($"Link {index} has a non-finite destination position.");
    }

    /// <summary>
    /// The map is filled with type 1 because the array's default 0 is invalid in a collision map.
    /// </summary>
    static byte[] FilledCollision(int tileCount)
    {
        byte[] map = new byte[tileCount];
        Array.Fill(map, LevelData.DefaultCollisionType);
        return map;
    }

    // The collision map is byte-per-tile (1..255, 0 invalid) with the same min-2 run-length
    // scheme as the tile layers: each packet is one byte, MSB set = a fill run whose value
    // byte follows, otherwise a literal whose count (bits 0-6) value bytes follow.
    static byte[] EncodeCollisionRle(byte[] types)
    {
        using PacketWriter writer = new();
        // This is the same literal and fill bookkeeping as EncodeRle, with one-byte counts capped
        // at 127.
        int literalStart = 0, literalCount = 0;

        void FlushLiteral()
        {
            while (literalCount > 0)
            {
                int count = Math.Min(literalCount, MaxCollisionPacketCount);
                writer.WriteByte((byte)count);
                for (int i = 0; i < count; i++)
                    writer.WriteByte(types[literalStart + i]);
                literalStart += count;
                literalCount -= count;
            }
        }

        for (int i = 0; i < types.Length;)
        {
            int run = 1;
            for (; i + run < types.Length && types[i + run] == types[i]; run++) { }

            if (run >= 2)
            {
                FlushLiteral();
                int remaining = run;
                while (remaining > 0)
                {
                    int count = Math.Min(remaining, MaxCollisionPacketCount);
                    // A run of 300 tiles of type 22 becomes 0xFF 22, 0xFF 22 and 0xAE 22, covering
                    // 127, 127 and 46 tiles.
                    writer.WriteByte((byte)(0x80 | count));
                    writer.WriteByte(types[i]);
                    remaining -= count;
                }
            }
            else
            {
                if (literalCount == 0)
                    literalStart = i;

                literalCount++;
            }

            i += run;
        }

        FlushLiteral();

        return writer.ToArray();
    }

    static byte[] DecodeCollisionRle(byte[] stream, int expectedTiles)
    {
        byte[] types = new byte[expectedTiles];
        int idx = 0;

        using PacketReader reader = new(stream, 0, stream.Length);
        while (reader.Remaining > 0)
        {
            // The smallest packet is one count byte plus one type byte.
            if (reader.Remaining < 2)
                throw new InvalidDataException("Truncated collision RLE packet.");

            byte countField = reader.ReadByte();
            // The mask drops the fill bit, so the count ranges from 1 to 127.
            int count = countField & MaxCollisionPacketCount;
            if (count == 0)
                throw new InvalidDataException("Collision RLE packet with zero count.");
            // As with tile layers, overflow is caught before any write into types.
            if (idx + count > expectedTiles)
                throw new InvalidDataException($"Collision RLE stream produces more than {expectedTiles} tiles.");

            if ((countField & 0x80) != 0)
            {
                byte type = ReadCollisionType(reader);
                Array.Fill(types, type, idx, count);
                idx += count;
            }
            else
            {
                // Each literal value is a single byte, so count bytes must remain.
                if (reader.Remaining < count)
                    throw new InvalidDataException("Truncated collision RLE literal packet.");

                for (int i = 0; i < count; i++)
                    types[idx + i] = ReadCollisionType(reader);

                idx += count;
            }
        }

        // A short stream would leave invalid zero types at the end, so it is rejected.
        if (idx != expectedTiles)
            throw new InvalidDataException($"Collision RLE stream produced {idx} tiles, expected {expectedTiles}.");

        return types;
    }

    /// <summary>
    /// Fill and literal packets both read through here, so a zero type is refused wherever it
    /// appears.
    /// </summary>
    static byte ReadCollisionType(PacketReader reader)
    {
        byte type = reader.ReadByte();
        if (type == 0)
            throw new InvalidDataException("Collision type 0 is invalid; types start at 1.");

        return type;
    }

    /// <summary>
    /// EmptyTile is accepted whatever the tileset size is; any other id must be below maxTileId,
    /// the tileset's width times height in tiles.
    /// </summary>
    static ushort ReadTileId(PacketReader reader, int maxTileId)
    {
        ushort tile = reader.ReadUInt16();
        if (tile != LevelData.EmptyTile && tile >= maxTileId)
            throw new InvalidDataException($"Tile id {tile} out of range; tileset holds {maxTileId} tiles.");

        return tile;
    }
}
