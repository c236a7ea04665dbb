using KernSmith.Output;
using RenderingLibrary.Graphics.Fonts;

namespace KernSmith.Gum;

/// <summary>
/// Generates BMFont-compatible bitmap fonts from .bmfc configuration.
/// </summary>
public static class GumFontGenerator
{
    /// <summary>
    /// Generate a BMFont from a .bmfc file. Optionally specify the rasterizer backend.
    /// </summary>
    public static BmFontResult Generate(BmfcSave bmfcSave,
        RasterizerBackend? backend = null)
    {
        var options = BuildOptions(bmfcSave);
        // An explicit backend overrides whatever BuildOptions chose.
        if (backend != null)
            options.Backend = backend.Value;

        // A font file, when given, takes precedence over FontName, which is used only when
        // FontFile is null or empty.
        if (!string.IsNullOrEmpty(bmfcSave.FontFile))
            return BmFont.Generate(bmfcSave.FontFile, options);

        return BmFont.GenerateFromSystem(bmfcSave.FontName, options);
    }

    /// <summary>
    /// Build KernSmith FontGeneratorOptions from a BmfcSave.
    /// </summary>
    public static FontGeneratorOptions BuildOptions(BmfcSave bmfcSave)
    {
        // MatchCharHeight is always on here, whatever the saved settings say.
        var options = new FontGeneratorOptions
        {
            Size = bmfcSave.FontSize,
            MatchCharHeight = true,
            Bold = bmfcSave.IsBold,
            Italic = bmfcSave.IsItalic,
            AntiAlias = bmfcSave.UseSmoothing ? AntiAliasMode.Smooth : AntiAliasMode.None,
            Outline = bmfcSave.OutlineThickness,
            Spacing = new Spacing(bmfcSave.SpacingHorizontal, bmfcSave.SpacingVertical),

            // Atlas dimensions from .bmfc
            MaxTextureWidth = bmfcSave.OutputWidth,
            MaxTextureHeight = bmfcSave.OutputHeight,
        };

        // Without an outline the glyph goes to R and the other channels are filled.
        // With an outline the rim goes to R and the glyph to G, B and A.
        if (bmfcSave.OutlineThickness == 0)
        {
            options.Channels = new ChannelConfig(
                red: ChannelContent.Glyph,
                green: ChannelContent.One,
                blue: ChannelContent.One,
                alpha: ChannelContent.One,
                glyphMetricsOnRed: false,
                glyphMetricsOnGreen: false,
                glyphMetricsOnBlue: false,
                glyphMetricsOnAlpha: false);
        }
        else
        {
            options.Channels = new ChannelConfig(
                red: ChannelContent.Outline,
                green: ChannelContent.Glyph,
                blue: ChannelContent.Glyph,
                alpha: ChannelContent.Glyph,
                glyphMetricsOnRed: false,
                glyphMetricsOnGreen: false,
                glyphMetricsOnBlue: false,
                glyphMetricsOnAlpha: false);
        }

        // An empty Ranges string yields an empty list, not an error.
        var charList = ParseCharRanges(bmfcSave.Ranges);
        options.Characters = CharacterSet.FromChars(charList);

        return options;
    }

    /// <summary>
    /// Parses a comma-separated list of decimal code points and inclusive "start-end" ranges, e.g.
    /// "32-126,160" gives 95 + 1 = 96 entries. Entries that fail to parse are skipped silently, and
    /// duplicates are kept.
    /// </summary>
    private static List<int> ParseCharRanges(string charsStr)
    {
        var charList = new List<int>();
        var ranges = charsStr.Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (var range in ranges)
        {
            if (range.Contains('-'))
            {
                // Only the first two parts are read, so "1-2-3" is taken as 1 to 2. A negative
                // bound makes the first part empty, so that entry is dropped.
                var bounds = range.Split('-');
                if (int.TryParse(bounds[0], out int start) && int.TryParse(bounds[1], out int end))
                {
                    // A range whose start is above its end adds nothing.
                    for (int i = start; i <= end; i++)
                        charList.Add(i);
                }
            }
            else if (int.TryParse(range, out int charId))
            {
                charList.Add(charId);
            }
        }
        return charList;
    }
}
