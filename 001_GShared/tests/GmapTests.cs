/*
 * Checks GmapData and GmapCodec on a 2x2 grid with one empty cell: the round trip,
 * case-insensitive lookup, pixel bounds, mapping between global and per-level coordinates with
 * 64x64 levels, window clipping, and Decode refusing bad grids.
 */
using GShared.Levels;
using GShared.Networking;
using Xunit;

public class GmapTests
{
    // 2x2 grid, the bottom-left cell a hole.
    static GmapData Grid() => new() { Width = 2, Height = 2, TilesetHint = "pics", LevelNames = ["a.glvl", "b.glvl", "", "d.glvl"] };

    [Fact]
    public void GridWithAHoleRoundTrips()
    {
        var back = GmapCodec.Decode(GmapCodec.Encode(Grid()));

        Assert.Equal(Grid().LevelNames, back.LevelNames);
        Assert.Equal("pics", back.TilesetHint);
        Assert.True(back.HasHoles());
        // "D.GLVL" matches "d.glvl" at index 3, which is column 1, row 1 in a 2-wide grid.
        Assert.True(back.TryFind("D.GLVL", out int col, out int row));
        Assert.Equal((1, 1), (col, row));
        // Two cells of 64 give 128 on each axis.
        Assert.Equal((128, 128), back.Bounds(64, 64));
    }

    [Fact]
    public void CoordinatesMapAcrossColumnsAndRefuseHolesAndNegatives()
    {
        var gmap = Grid();

        Assert.True(gmap.TryToGlobal("b.glvl", 10, 5, 64, 64, out float gx, out float gy));
        // b.glvl sits in column 1, so x gains 64 (10 + 64 = 74); in row 0, y is unchanged.
        Assert.Equal((74f, 5f), (gx, gy));
        Assert.True(gmap.TryToLocal(gx, gy, 64, 64, out string name, out int col, out int row, out float lx, out float ly));
        Assert.Equal(("b.glvl", 1, 0, 10f, 5f), (name, col, row, lx, ly));
        // (10,70) falls in column 0, row 1, which is the empty cell.
        Assert.False(gmap.TryToLocal(10, 70, 64, 64, out _, out _, out _, out _, out _));
        Assert.False(gmap.TryToLocal(-0.5f, 5, 64, 64, out _, out _, out _, out _, out _));
        Assert.False(gmap.TryToGlobal("c.glvl", 0, 0, 64, 64, out _, out _));
    }

    [Fact]
    public void WindowClipsAtTheEdge() =>
        Assert.Equal([(0, 0), (1, 0), (0, 1), (1, 1)], Grid().Window(0, 0, 1));

    /// <summary>
    /// Cases: two names that differ only in case, a name with a folder part, and a width of 65.
    /// </summary>
    [Theory]
    [InlineData(2, 1, "a.glvl", "A.glvl")]
    [InlineData(1, 1, "maps/a.glvl", null)]
    [InlineData(65, 1, null, null)]
    public void DecodeRefusesBadGrids(int width, int height, string? first, string? second)
    {
        using var w = new PacketWriter();
        foreach (byte b in "GMAP"u8) w.WriteByte(b);
        w.WriteByte(GmapCodec.Version);
        w.WriteByte(0);
        w.WriteUInt16((ushort)width);
        w.WriteUInt16((ushort)height);
        w.WriteString("");
        w.WriteString("");
        // OfType drops the nulls, so only the names given are written.
        foreach (var name in new[] { first, second }.OfType<string>()) w.WriteString(name);

        Assert.Throws<InvalidDataException>(() => GmapCodec.Decode(w.ToArray()));
    }
}
