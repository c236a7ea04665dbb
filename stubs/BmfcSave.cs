// Stand-in for RenderingLibrary.Graphics.Fonts.BmfcSave of the UI tool that hosts KernSmithGum: the
// .bmfc settings it fills in, as plain properties, only those GumFontGenerator reads.
namespace RenderingLibrary.Graphics.Fonts;

public class BmfcSave
{
    public string FontName { get; set; } = "";
    public string FontFile { get; set; } = "";
    /// <summary>Comma-separated code points and inclusive "start-end" ranges.</summary>
    public string Ranges { get; set; } = "";
    public int FontSize { get; set; }
    public int OutlineThickness { get; set; }
    public int SpacingHorizontal { get; set; }
    public int SpacingVertical { get; set; }
    public int OutputWidth { get; set; }
    public int OutputHeight { get; set; }
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public bool UseSmoothing { get; set; }
}
