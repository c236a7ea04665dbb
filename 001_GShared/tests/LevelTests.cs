/*
 * Checks levels: a LevelData round trip through encode, compress, decompress and decode; a
 * hand-built version-1 stream; Decode refusing a tile id beyond the tileset and a link off the
 * map; and RectBlocked and TileType at walls and edges. The last test covers GmapCollision, which
 * tests a rect against neighbouring segments. It is given the segment size, the grid size and a
 * lookup that may return null for an empty cell.
 */
using GShared.Levels;
using GShared.Networking;
using Xunit;

public class LevelTests
{
    // 4x3 level on a 2x2 tileset; collision type 22 fills column 2.
    static LevelData Level()
    {
        var level = new LevelData { Width = 4, Height = 3, TilesetWidthTiles = 2, TilesetHeightTiles = 2, TilesetHint = "pics1" };
        // Rows hold 4 tiles each, so row 0 is 0,1,2,3.
        level.Layers.Add([0, 1, 2, 3, 3, 3, 3, 3, 1, 1, 0, 2]);
        level.Layers.Add(Enumerable.Repeat(LevelData.EmptyTile, 12).ToArray());
        // Column 2 (i % 4 == 2) gets BlockingType; every other tile gets type 1.
        level.Collision = Enumerable.Range(0, 12).Select(i => (byte)(i % 4 == 2 ? LevelData.BlockingType : 1)).ToArray();
        level.Npcs.Add(new NpcData { Image = "npc.png", X = 1.5f, Y = 2, ClientScript = "c", ServerScript = "s" });
        level.Links.Add(new LevelLink { DestLevel = "next.glvl", X = 0, Y = 2, W = 1, H = 1, KeepX = true, DestX = 30, DestY = 31 });
        return level;
    }

    [Fact]
    public void LevelRoundTripsThroughEncodeCompressDecompressDecode()
    {
        byte[] raw = LevelCodec.Encode(Level());

        // Decompress needs the uncompressed length, here raw.Length.
        var back = LevelCodec.Decode(LevelCodec.Decompress(LevelCodec.Compress(raw), raw.Length));

        Assert.Equal(Level().Layers, back.Layers);
        Assert.Equal(Level().Collision, back.Collision);
        Assert.Equal(("npc.png", 1.5f, "c", "s"), (back.Npcs[0].Image, back.Npcs[0].X, back.Npcs[0].ClientScript, back.Npcs[0].ServerScript));
        var link = Assert.Single(back.Links);
        Assert.Equal(("next.glvl", true, false, 30f), (link.DestLevel, link.KeepX, link.KeepY, link.DestX));
        Assert.True(link.Contains(0.5f, 2.5f));
        // The link covers x 0 to 1 with the right edge excluded, so x = 1 is outside it.
        Assert.False(link.Contains(1, 2.5f));
        // Layer 0 at (3,0) is index 3, which holds 3.
        Assert.Equal(3, back.GetTile(0, 3, 0));
    }

    [Fact]
    public void VersionOneLevelDecodesAndWalksOpen()
    {
        // A version-1 stream is written field by field; the assertions show it decodes with no
        // links and an open 2x2 area.
        using var w = new PacketWriter();
        foreach (byte b in "GLVL"u8) w.WriteByte(b);
        w.WriteByte(1);
        w.WriteByte(0);
        w.WriteUInt16(2);
        w.WriteUInt16(2);
        w.WriteByte(1);
        w.WriteUInt16(1);
        w.WriteUInt16(1);
        w.WriteString("");
        w.WriteBytes([0x04, 0x80, 0x00, 0x00]);   // one fill packet: four tiles of id 0
        w.WriteUInt16(0);

        var level = LevelCodec.Decode(w.ToArray());

        Assert.Empty(level.Links);
        Assert.False(level.RectBlocked(0, 0, 2, 2));
    }

    [Fact]
    public void DecodeRefusesATileIdPastTheTilesetAndALinkOffTheMap()
    {
        byte[] raw = LevelCodec.Encode(Level());
        byte[] narrowTileset = [.. raw];
        narrowTileset[11] = 1;   // tileset 1x2 holds ids 0-1; the level uses 3
        byte[] wideLink = [.. raw];
        wideLink[^13] = 9;       // link width 9 on a 4-wide level

        Assert.Throws<InvalidDataException>(() => LevelCodec.Decode(narrowTileset));
        Assert.Throws<InvalidDataException>(() => LevelCodec.Decode(wideLink));
    }

    [Fact]
    public void RectBlockedTouchesWallsAndEdgesButNotFlushSides()
    {
        var level = Level();

        // x 1.5 to 2.5 overlaps blocking column 2.
        Assert.True(level.RectBlocked(1.5f, 0, 1, 1));
        // x 3.5 to 4.5 crosses the right edge at 4, and that counts as blocked.
        Assert.True(level.RectBlocked(3.5f, 0, 1, 1));
        // A rect that crosses the left edge is blocked too.
        Assert.True(level.RectBlocked(-0.5f, 0, 1, 1));
        // x 1 to 2 only touches column 2 at its edge, which does not block.
        Assert.False(level.RectBlocked(1, 0, 1, 1));
        // x 3 to 4 sits flush with the level edge and is open.
        Assert.False(level.RectBlocked(3, 0, 1, 1));
        Assert.Equal(22, level.TileType(2.5f, 1));
        // Points outside the level, including x equal to the width, give -1.
        Assert.Equal(-1, level.TileType(-0.5f, 1));
        Assert.Equal(-1, level.TileType(4, 1));
    }

    [Fact]
    public void GmapCollisionTestsTheNeighbouringSegmentAndHoles()
    {
        // Two 4x3 segments side by side: the left one open, the right one walled in its local column 0.
        var open = new LevelData { Width = 4, Height = 3 };
        var walled = new LevelData { Width = 4, Height = 3, Collision = Enumerable.Range(0, 12).Select(i => (byte)(i % 4 == 0 ? LevelData.BlockingType : 1)).ToArray() };
        LevelData? Pair(int col, int row) => col == 0 ? open : walled;
        LevelData? WithHole(int col, int row) => col == 0 ? open : null;

        // The arguments are rect x, y, w, h, segment size 4x3 and grid size 2x1. x 3.5 to 4.5
        // reaches the right segment's local column 0, which is walled.
        Assert.True(GmapCollision.RectBlocked(3.5f, 1, 1, 1, 4, 3, 2, 1, Pair));
        // A missing segment counts as blocked.
        Assert.True(GmapCollision.RectBlocked(3.5f, 1, 1, 1, 4, 3, 2, 1, WithHole));
        // x 3 to 4 ends flush at the segment border, so neither the wall nor the hole is touched.
        Assert.False(GmapCollision.RectBlocked(3, 1, 1, 1, 4, 3, 2, 1, Pair));
        Assert.False(GmapCollision.RectBlocked(2.5f, 1, 1, 1, 4, 3, 2, 1, WithHole));
    }
}
