/*
 * Tests GumFontGenerator: turning BmfcSave settings into generator options, and generating a
 * BMFont descriptor with PNG pages. The font is DejaVu Sans at a fixed system path, with 24 px
 * glyphs for A to F and a on square pages. Pages are decoded with StbImageSharp so that lit pixels
 * can be counted per channel.
 */
using KernSmith;
using KernSmith.Gum;
using RenderingLibrary.Graphics.Fonts;
using StbImageSharp;
using Xunit;

public class GumFontGeneratorTests
{
    /// <summary>
    /// These tests need this font file installed at this path.
    /// </summary>
    const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    static BmfcSave Settings(int outline = 0, int page = 128) => new()
    {
        FontFile = DejaVuSans, FontSize = 24, Ranges = "65-70,97", OutputWidth = page, OutputHeight = page,
        OutlineThickness = outline, SpacingHorizontal = 1, SpacingVertical = 1,
    };

    static string[] CharLines(string descriptor) => descriptor.Split('\n').Where(l => l.StartsWith("char ")).ToArray();

    // Pixels whose value in the given channel (0 red .. 3 alpha) is not zero.
    static int Lit(byte[] png, int channel)
    {
        var image = ImageResult.FromMemory(png, ColorComponents.RedGreenBlueAlpha);
        // Decoded data has four bytes per pixel, so pixel i's channel sits at i * 4 + channel.
        return Enumerable.Range(0, image.Width * image.Height).Count(i => image.Data[i * 4 + channel] != 0);
    }

    [Fact]
    public void FontFileGivesTheAskedCharactersOnPagesOfTheAskedSize()
    {
        var font = GumFontGenerator.Generate(Settings());

        // Split(' ')[1] is for example "id=65", and [3..] drops "id=". The ids come out in
        // ascending order.
        Assert.Equal(["65", "66", "67", "68", "69", "70", "97"], CharLines(font.Descriptor).Select(l => l.Split(' ')[1][3..]));
        Assert.Contains("scaleW=128 scaleH=128 pages=1", font.Descriptor);
        var page = ImageResult.FromMemory(Assert.Single(font.Pages).Png, ColorComponents.RedGreenBlueAlpha);
        Assert.Equal((128, 128), (page.Width, page.Height));
        // Red carries the glyph: at least 100 lit pixels, but no more than half of the page.
        Assert.InRange(Lit(font.Pages[0].Png, 0), 100, 128 * 128 / 2);
        // Green is a One channel, lit on all 128 * 128 = 16384 pixels.
        Assert.Equal(128 * 128, Lit(font.Pages[0].Png, 1));
    }

    [Fact]
    public void OutlineCoversMoreThanTheGlyph_AndASmallPageSpillsOver()
    {
        var outlined = GumFontGenerator.Generate(Settings(outline: 2));
        var spilled = GumFontGenerator.Generate(Settings(page: 32));

        // With an outline, red holds the grown outline and green the glyph, so red lights more
        // pixels.
        Assert.True(Lit(outlined.Pages[0].Png, 0) > Lit(outlined.Pages[0].Png, 1));
        Assert.True(spilled.Pages.Count > 1);
        // The last char line refers to the last page, so glyphs do spill onto later pages.
        Assert.Contains($"page={spilled.Pages.Count - 1} ", CharLines(spilled.Descriptor).Last());
    }

    [Fact]
    public void FontFileWinsOverTheName_TheNameAloneFindsTheFamily_AndAnUnknownOneThrows()
    {
        var settings = Settings();
        settings.FontName = "No Such Family";
        // FontFile takes precedence over the name, and the face is taken from the file name
        // without its extension.
        Assert.Contains("face=\"DejaVuSans\"", GumFontGenerator.Generate(settings).Descriptor);

        settings.FontFile = "";
        // With FontFile empty the name is looked up, and an unknown family throws
        // FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => GumFontGenerator.Generate(settings));
        settings.FontName = "DejaVu Sans";
        Assert.Equal(7, CharLines(GumFontGenerator.Generate(settings).Descriptor).Length);
    }

    [Fact]
    public void BuildOptionsPutsGlyphAndOutlineOnTheirChannels()
    {
        var plain = GumFontGenerator.BuildOptions(Settings());
        var outlined = GumFontGenerator.BuildOptions(Settings(outline: 1));

        // Without an outline the glyph goes on red and the other channels are One. With an
        // outline, red takes the outline and the other three take the glyph.
        Assert.Equal([ChannelContent.Glyph, ChannelContent.One, ChannelContent.One, ChannelContent.One], [plain.Channels.Red, plain.Channels.Green, plain.Channels.Blue, plain.Channels.Alpha]);
        Assert.Equal([ChannelContent.Outline, ChannelContent.Glyph, ChannelContent.Glyph, ChannelContent.Glyph], [outlined.Channels.Red, outlined.Channels.Green, outlined.Channels.Blue, outlined.Channels.Alpha]);
    }

    [Theory]
    [InlineData("32-126,160", 96)]
    [InlineData("70-65", 0)]
    [InlineData("x,66,7-z", 1)]
    public void RangesCountTheirCharacters(string ranges, int count)
    {
        var settings = Settings();
        settings.Ranges = ranges;

        // "32-126,160" gives 95 + 1 = 96 code points. A reversed range like "70-65" gives none. In
        // "x,66,7-z" the unreadable parts are skipped, which leaves 66.
        Assert.Equal(count, GumFontGenerator.BuildOptions(settings).Characters.CodePoints.Count);
    }
}
