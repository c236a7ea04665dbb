using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using GShared.Networking;

namespace GShared.Levels;

/// A parsed / to-be-written multigrid ("GMAP") file: a Width×Height global grid of gmap CELLS, each
/// naming a segment member (.glvl, often with no directory) placed there — segments tiled against
/// the grid's own SegWidth×SegHeight pitch.
/// A cell naming "" is a HOLE. Serialized once at load/save, read concurrently.
public sealed class GmapData
{
    /// <summary>
    /// Sixty-four per side caps a grid at 4096 cells, which bounds the name array allocated on
    /// decode.
    /// </summary>
    public const int MaxGridSide = 64; // cells, either axis — DoS/memory bound validated on decode

    public ushort Width;
    public ushort Height;
    public string[] LevelNames = Array.Empty<string>(); // row-major Width*Height; "" = hole
    public string TilesetHint = "";
    public string MapImage = ""; // bare or relative "…/name.png" — this SEGMENT's background wallpaper

    /// One named cell (row-major index). "" = hole.
    public string NameAt(int col, int row) => LevelNames[row * Width + col];

    /// Column/row of a member by its member name (case-insensitive), or (-1,-1) when it is not in the grid.
    public bool TryFind(string levelName, out int col, out int row)
    {
        // Empty names are skipped, so looking up "" never matches a hole.
        for (int i = 0; i < LevelNames.Length; i++)
            if (LevelNames[i].Length > 0 && string.Equals(LevelNames[i], levelName, StringComparison.OrdinalIgnoreCase))
            {
                // Row-major index back to cell: with Width 3, index 7 is column 1, row 2.
                col = i % Width; row = i / Width;
                return true;
            }
        col = -1; row = -1;
        return false;
    }

    /// True when some grid cell has no member (a hole — edge-of-the-world is never materialized).
    public bool HasHoles()
    {
        foreach (var n in LevelNames) if (n.Length == 0) return true;
        return false;
    }

    /// Local -> global using the segment pitch (the gmap grid divides FLOORS, not chunk headers).
    public bool TryToGlobal(string levelName, float lx, float ly, int segWidth, int segHeight, out float gx, out float gy)
    {
        if (!TryFind(levelName, out int col, out int row)) { gx = 0; gy = 0; return false; }
        // A member at column 2 with segWidth 64 and lx 10 maps to global x 138.
        gx = col * segWidth + lx;
        gy = row * segHeight + ly;
        return true;
    }

    /// Global -> (member, local). False for an unindexed/negative coordinate OR a hole — the hole is a
    /// stated policy (never fabricate), and the floor walk reads it as "no floor here".
    public bool TryToLocal(float gx, float gy, int segWidth, int segHeight, out string levelName, out int col, out int row, out float lx, out float ly)
    {
        levelName = ""; lx = 0; ly = 0;
        // Floor rather than truncation so a coordinate just below zero, such as -0.5, lands in
        // column -1 and is rejected instead of folding into column 0.
        col = float.IsFinite(gx) ? (int)MathF.Floor(gx / segWidth) : -1; // non-finite coords -> invalid, not a wrap
        row = float.IsFinite(gy) ? (int)MathF.Floor(gy / segHeight) : -1;
        if (col < 0 || col >= Width || row < 0 || row >= Height) return false;
        string n = NameAt(col, row);
        if (n.Length == 0) return false; // hole
        levelName = n;
        // Local offsets stay fractional: gx 138 with segWidth 64 gives column 2 and lx 10.
        lx = gx - col * segWidth;
        ly = gy - row * segHeight;
        return true;
    }

    /// The gmap's global pixel extent: Width*segWidth × Height*segHeight.
    public (int Width, int Height) Bounds(int segWidth, int segHeight) => (Width * segWidth, Height * segHeight);

    /// Cell indexes within a chunk radius of a cell, row-major, clipped to the grid — the spatial window.
    public IEnumerable<(int Col, int Row)> Window(int centerCol, int centerRow, int radius)
    {
        // The window is clamped on all four sides, so a centre near an edge yields fewer cells
        // rather than out-of-range indexes.
        int minCol = Math.Max(0, centerCol - radius);
        int maxCol = Math.Min(Width - 1, centerCol + radius);
        int minRow = Math.Max(0, centerRow - radius);
        int maxRow = Math.Min(Height - 1, centerRow + radius);
        for (int row = minRow; row <= maxRow; row++)
            for (int col = minCol; col <= maxCol; col++)
                yield return (col, row);
    }
}

/// GMAP decode/encode. Layout (fixed-endian, mirrors LevelCodec conventions): magic "GMAP",
/// byte version = 1, byte flags = 0, u16 width, u16 height, string tilesetHint, string mapImage,
/// then Width*Height strings row-major where "" marks a hole.
public static partial class GmapCodec
{
    public const byte Version = 1;
    static readonly byte[] Magic = "GMAP"u8.ToArray();
    [GeneratedRegex(@"^[A-Za-z0-9_-]{1,64}\.glvl$")]
    private static partial Regex MemberNameRegex(); // bare LEVEL basename incl. its extension — never a path-derived name

    public static byte[] Encode(GmapData gmap)
    {
        Validate(gmap);
        using var w = new PacketWriter();
        // The magic is written byte by byte because the string writer would add a length prefix.
        foreach (byte b in Magic) w.WriteByte(b);
        w.WriteByte(Version);
        // The flags byte is always zero; Decode rejects any other value.
        w.WriteByte(0);
        w.WriteUInt16(gmap.Width);
        w.WriteUInt16(gmap.Height);
        w.WriteString(gmap.TilesetHint);
        w.WriteString(gmap.MapImage);
        foreach (var name in gmap.LevelNames)
            w.WriteString(name);
        return w.ToArray();
    }

    public static GmapData Decode(byte[] data)
    {
        using var r = new PacketReader(data, 0, data.Length);
        foreach (byte b in Magic)
            if (r.Remaining == 0 || r.ReadByte() != b) throw new InvalidDataException("Not a GMAP file (bad magic).");
        byte version = r.ReadByte();
        if (version != Version) throw new InvalidDataException($"Unsupported GMAP version {version} (expected {Version}).");
        byte flags = r.ReadByte();
        if (flags != 0) throw new InvalidDataException($"Unsupported GMAP flags 0x{flags:X2} (expected 0).");
        var gmap = new GmapData { Width = r.ReadUInt16(), Height = r.ReadUInt16() };
        // Dimensions are checked before the name array is sized so a forged header cannot force a
        // large allocation.
        if (gmap.Width == 0 || gmap.Height == 0) throw new InvalidDataException("Gmap dimensions must be at least 1x1.");
        if (gmap.Width > GmapData.MaxGridSide || gmap.Height > GmapData.MaxGridSide)
            throw new InvalidDataException($"Gmap {gmap.Width}x{gmap.Height} exceeds {GmapData.MaxGridSide} cells per side.");
        gmap.TilesetHint = r.ReadString();
        gmap.MapImage = r.ReadString();
        gmap.LevelNames = new string[gmap.Width * gmap.Height];
        for (int i = 0; i < gmap.LevelNames.Length; i++)
            gmap.LevelNames[i] = r.ReadString();
        // Trailing bytes are an error, so a file must hold exactly Width*Height names.
        if (r.Remaining != 0) throw new InvalidDataException($"{r.Remaining} trailing bytes at end of gmap.");
        ValidateNames(gmap);
        return gmap;
    }

    static void Validate(GmapData gmap)
    {
        if (gmap.Width == 0 || gmap.Height == 0) throw new InvalidDataException("Gmap dimensions must be at least 1x1.");
        if (gmap.Width > GmapData.MaxGridSide || gmap.Height > GmapData.MaxGridSide)
            throw new InvalidDataException($"Gmap {gmap.Width}x{gmap.Height} exceeds {GmapData.MaxGridSide} cells per side.");
        // Only on encode can the array length disagree with the dimensions; decode sizes the array
        // from them.
        if (gmap.LevelNames.Length != gmap.Width * gmap.Height)
            throw new InvalidDataException($"Gmap has {gmap.LevelNames.Length} level names, expected {gmap.Width * gmap.Height}.");
        ValidateNames(gmap);
    }

    static void ValidateNames(GmapData gmap)
    {
        // Duplicates are compared case-insensitively, matching how TryFind looks members up.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < gmap.LevelNames.Length; i++)
        {
            string name = gmap.LevelNames[i];
            // Holes are exempt from both the name pattern and the duplicate check, so many cells
            // may be empty.
            if (name.Length == 0) continue; // hole
            if (!MemberNameRegex().IsMatch(name))
                throw new InvalidDataException($"Gmap cell {i} has invalid member name \"{name}\".");
            if (!seen.Add(name))
                throw new InvalidDataException($"Gmap contains duplicate member \"{name}\".");
        }
    }
}
