// Stand-in for the KernSmith bitmap font generator (namespaces KernSmith and KernSmith.Output) that
// KernSmithGum calls: only the types and members GumFontGenerator uses, plus what a caller needs to
// read the result. It rasterizes with StbTrueTypeSharp, writes PNG pages with StbImageWriteSharp and
// finds installed fonts with fontconfig's fc-match.
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using KernSmith.Output;
using StbImageWriteSharp;
using StbTrueTypeSharp;

namespace KernSmith
{
    public enum AntiAliasMode { None, Smooth }

    /// <summary>What one RGBA channel of a page holds.</summary>
    public enum ChannelContent { Glyph, Outline, One }

    /// <summary>The rasterizers this stand-in has: one.</summary>
    public enum RasterizerBackend { StbTrueType }

    /// <summary>Pixels left between glyphs on a page.</summary>
    public readonly record struct Spacing(int Horizontal, int Vertical);

    public sealed class ChannelConfig
    {
        public ChannelContent Red { get; }
        public ChannelContent Green { get; }
        public ChannelContent Blue { get; }
        public ChannelContent Alpha { get; }

        /// <summary>
        /// Which channels carry glyph metrics is taken and not used: every char line names all four.
        /// </summary>
        public ChannelConfig(ChannelContent red, ChannelContent green, ChannelContent blue, ChannelContent alpha,
            bool glyphMetricsOnRed, bool glyphMetricsOnGreen, bool glyphMetricsOnBlue, bool glyphMetricsOnAlpha)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }
    }

    /// <summary>The code points a font is made of: each once, in ascending order.</summary>
    public sealed class CharacterSet
    {
        public IReadOnlyList<int> CodePoints { get; }

        private CharacterSet(IReadOnlyList<int> codePoints) => CodePoints = codePoints;

        public static CharacterSet FromChars(IEnumerable<int> chars) => new(chars.Distinct().Order().ToList());
    }

    public sealed class FontGeneratorOptions
    {
        public int Size { get; set; }
        /// <summary>Scale so that ascent minus descent equals Size, rather than the em square.</summary>
        public bool MatchCharHeight { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public AntiAliasMode AntiAlias { get; set; }
        public int Outline { get; set; }
        public Spacing Spacing { get; set; }
        public int MaxTextureWidth { get; set; }
        public int MaxTextureHeight { get; set; }
        public RasterizerBackend Backend { get; set; }
        public ChannelConfig Channels { get; set; } = new(ChannelContent.Glyph, ChannelContent.Glyph, ChannelContent.Glyph, ChannelContent.Glyph, false, false, false, false);
        public CharacterSet Characters { get; set; } = CharacterSet.FromChars([]);
    }

    public static class BmFont
    {
        public static BmFontResult Generate(string fontFile, FontGeneratorOptions options) =>
            Rasterize(File.ReadAllBytes(fontFile), Path.GetFileNameWithoutExtension(fontFile), options);

        /// <summary>Generates from the installed font of that family, in the style Bold and Italic ask for.</summary>
        public static BmFontResult GenerateFromSystem(string fontName, FontGeneratorOptions options)
        {
            string pattern = Regex.Replace(fontName, @"[\\\-:,]", @"\$0") + (options.Bold ? ":bold" : "") + (options.Italic ? ":italic" : "");
            using var fcMatch = Process.Start(new ProcessStartInfo("fc-match", ["-f", "%{family}\n%{file}", pattern]) { RedirectStandardOutput = true })!;
            string[] match = fcMatch.StandardOutput.ReadToEnd().Split('\n');
            fcMatch.WaitForExit();
            // fc-match falls back to another family when none has the name, so its family is compared.
            if (match.Length < 2 || !match[0].Split(',').Contains(fontName, StringComparer.OrdinalIgnoreCase))
                throw new FileNotFoundException($"No installed font family is named \"{fontName}\".");
            return Rasterize(File.ReadAllBytes(match[1]), fontName, options);
        }

        private sealed record Glyph(int CodePoint, int X0, int Y0, int Width, int Height, int Advance, byte[] Coverage);

        private static unsafe BmFontResult Rasterize(byte[] font, string face, FontGeneratorOptions options)
        {
            var glyphs = new List<Glyph>();
            int ascent, descent, lineGap;
            float scale;
            using var info = new StbTrueType.stbtt_fontinfo();
            fixed (byte* data = font)
            {
                if (StbTrueType.stbtt_InitFont(info, data, StbTrueType.stbtt_GetFontOffsetForIndex(data, 0)) == 0)
                    throw new InvalidDataException($"\"{face}\" is not a TrueType font.");
                StbTrueType.stbtt_GetFontVMetrics(info, &ascent, &descent, &lineGap);
                scale = options.MatchCharHeight
                    ? StbTrueType.stbtt_ScaleForPixelHeight(info, options.Size)
                    : StbTrueType.stbtt_ScaleForMappingEmToPixels(info, options.Size);
                foreach (int codePoint in options.Characters.CodePoints)
                {
                    int index = StbTrueType.stbtt_FindGlyphIndex(info, codePoint);
                    if (index == 0)
                        continue;   // the font has no glyph for it
                    int advance, bearing, x0, y0, x1, y1;
                    StbTrueType.stbtt_GetGlyphHMetrics(info, index, &advance, &bearing);
                    StbTrueType.stbtt_GetGlyphBitmapBox(info, index, scale, scale, &x0, &y0, &x1, &y1);
                    var coverage = new byte[(x1 - x0) * (y1 - y0)];
                    if (coverage.Length > 0)
                        fixed (byte* pixels = coverage)
                            StbTrueType.stbtt_MakeCodepointBitmap(info, pixels, x1 - x0, y1 - y0, x1 - x0, scale, scale, codePoint);
                    if (options.AntiAlias == AntiAliasMode.None)
                        for (int i = 0; i < coverage.Length; i++)
                            coverage[i] = coverage[i] >= 128 ? (byte)255 : (byte)0;
                    glyphs.Add(new Glyph(codePoint, x0, y0, x1 - x0, y1 - y0, (int)MathF.Round(advance * scale), coverage));
                }
            }

            int pageWidth = options.MaxTextureWidth, pageHeight = options.MaxTextureHeight, outline = options.Outline;
            int baseLine = (int)MathF.Round(ascent * scale);
            ChannelContent[] channels = [options.Channels.Red, options.Channels.Green, options.Channels.Blue, options.Channels.Alpha];
            var pages = new List<byte[]>();
            var chars = new StringBuilder();
            int x = 0, y = 0, rowHeight = 0;
            foreach (var glyph in glyphs)
            {
                // Each glyph is padded by the outline on every side, so the grown outline fits.
                int width = glyph.Width + 2 * outline, height = glyph.Height + 2 * outline;
                if (width > pageWidth || height > pageHeight)
                    throw new InvalidOperationException($"Glyph {glyph.CodePoint} ({width}x{height}) does not fit a {pageWidth}x{pageHeight} page.");
                if (x + width > pageWidth)
                    (x, y, rowHeight) = (0, y + rowHeight + options.Spacing.Vertical, 0);
                if (pages.Count == 0 || y + height > pageHeight)
                {
                    pages.Add(NewPage(pageWidth, pageHeight, channels));
                    (x, y, rowHeight) = (0, 0, 0);
                }

                byte[] glyphPlane = new byte[width * height];
                for (int row = 0; row < glyph.Height; row++)
                    Array.Copy(glyph.Coverage, row * glyph.Width, glyphPlane, (row + outline) * width + outline, glyph.Width);
                byte[] outlinePlane = Grow(glyphPlane, width, height, outline);
                byte[] page = pages[^1];
                for (int row = 0; row < height; row++)
                    for (int column = 0; column < width; column++)
                        for (int channel = 0; channel < 4; channel++)
                        {
                            int at = ((y + row) * pageWidth + x + column) * 4 + channel;
                            if (channels[channel] == ChannelContent.Glyph) page[at] = glyphPlane[row * width + column];
                            else if (channels[channel] == ChannelContent.Outline) page[at] = outlinePlane[row * width + column];
                        }

                chars.Append($"char id={glyph.CodePoint} x={x} y={y} width={width} height={height} xoffset={glyph.X0 - outline} ")
                    .Append($"yoffset={baseLine + glyph.Y0 - outline} xadvance={glyph.Advance} page={pages.Count - 1} chnl=15\n");
                x += width + options.Spacing.Horizontal;
                rowHeight = Math.Max(rowHeight, height);
            }

            string fileBase = face.Replace(' ', '_');
            var descriptor = new StringBuilder()
                .Append($"info face=\"{face}\" size={options.Size} bold={(options.Bold ? 1 : 0)} italic={(options.Italic ? 1 : 0)} ")
                .Append($"smooth={(options.AntiAlias == AntiAliasMode.Smooth ? 1 : 0)} spacing={options.Spacing.Horizontal},{options.Spacing.Vertical} outline={outline}\n")
                .Append($"common lineHeight={(int)MathF.Round((ascent - descent + lineGap) * scale)} base={baseLine} scaleW={pageWidth} scaleH={pageHeight} pages={pages.Count}\n");
            var files = new List<(string, byte[])>();
            for (int i = 0; i < pages.Count; i++)
            {
                descriptor.Append($"page id={i} file=\"{fileBase}_{i}.png\"\n");
                using var png = new MemoryStream();
                new ImageWriter().WritePng(pages[i], pageWidth, pageHeight, ColorComponents.RedGreenBlueAlpha, png);
                files.Add(($"{fileBase}_{i}.png", png.ToArray()));
            }
            descriptor.Append($"chars count={glyphs.Count}\n").Append(chars);
            return new BmFontResult(descriptor.ToString(), files);
        }

        /// <summary>A blank RGBA page whose One channels are 255 throughout.</summary>
        private static byte[] NewPage(int width, int height, ChannelContent[] channels)
        {
            var page = new byte[width * height * 4];
            for (int channel = 0; channel < 4; channel++)
                if (channels[channel] == ChannelContent.One)
                    for (int at = channel; at < page.Length; at += 4)
                        page[at] = 255;
            return page;
        }

        /// <summary>Each pixel takes the strongest coverage within <paramref name="radius"/> pixels of it.</summary>
        private static byte[] Grow(byte[] plane, int width, int height, int radius)
        {
            var grown = new byte[plane.Length];
            for (int py = 0; py < height; py++)
                for (int px = 0; px < width; px++)
                    for (int dy = -radius; dy <= radius; dy++)
                        for (int dx = -radius; dx <= radius; dx++)
                        {
                            int sx = px + dx, sy = py + dy;
                            if (dx * dx + dy * dy <= radius * radius && sx >= 0 && sy >= 0 && sx < width && sy < height)
                                grown[py * width + px] = Math.Max(grown[py * width + px], plane[sy * width + sx]);
                        }
            return grown;
        }
    }
}

namespace KernSmith.Output
{
    /// <summary>
    /// A generated font: its BMFont text descriptor, and its pages as PNG files under the names the
    /// descriptor's page lines give them.
    /// </summary>
    public sealed record BmFontResult(string Descriptor, IReadOnlyList<(string FileName, byte[] Png)> Pages);
}
