/*
 * Checks that a PNG's size is read from its header and that other or missing files give false.
 * Also checks that chat text and nicknames are trimmed and capped at their maximum lengths.
 */
using GShared.Assets;
using GShared.Networking.Packets;
using Xunit;

public class TextAndPngTests
{
    [Fact]
    public void PngHeaderGivesItsSize_OtherFilesGiveFalse()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string png = Path.Combine(dir, "a.png"), text = Path.Combine(dir, "a.txt");
        // A PNG signature followed by the IHDR chunk. Its width bytes 0,0,1,2 read big-endian give
        // 258, and its height bytes 0,0,0,48 give 48.
        File.WriteAllBytes(png, [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, .. "IHDR"u8, 0, 0, 1, 2, 0, 0, 0, 48]);
        File.WriteAllText(text, "not a png, though long enough to hold a header");

        Assert.True(PngInfo.TryReadSize(png, out int width, out int height));
        Assert.Equal((258, 48), (width, height));
        Assert.False(PngInfo.TryReadSize(text, out _, out _));
        // A missing file gives false rather than an exception.
        Assert.False(PngInfo.TryReadSize(Path.Combine(dir, "missing.png"), out _, out _));
    }

    [Fact]
    public void ChatAndNicksAreCleanedAndCapped()
    {
        // Surrounding whitespace is trimmed, and the inner newline between a and b becomes a
        // single space.
        Assert.Equal("a b", ChatText.Sanitize("\t a\nb \r"));
        Assert.Equal(ChatText.MaxLength, ChatText.Sanitize(new string('x', 300)).Length);
        Assert.Equal(PlayerNick.MaxLength, PlayerNick.Sanitize(new string('n', 60)).Length);
    }
}
