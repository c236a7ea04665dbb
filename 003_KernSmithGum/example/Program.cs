// Does the UI tool's part: fills in .bmfc settings, generates the font and saves it into the folder
// named on the command line.
using KernSmith.Gum;
using RenderingLibrary.Graphics.Fonts;

string folder = args.Length > 0 ? args[0] : "font-out";
var settings = new BmfcSave
{
    FontName = "DejaVu Sans",
    FontSize = 32,
    Ranges = "32-126",
    OutputWidth = 256,
    OutputHeight = 256,
    OutlineThickness = 2,
    SpacingHorizontal = 1,
    SpacingVertical = 1,
    UseSmoothing = true,
};

var font = GumFontGenerator.Generate(settings);

Directory.CreateDirectory(folder);
File.WriteAllText(Path.Combine(folder, "DejaVu_Sans.fnt"), font.Descriptor);
foreach (var (fileName, png) in font.Pages)
    File.WriteAllBytes(Path.Combine(folder, fileName), png);
int characters = font.Descriptor.Split('\n').Count(line => line.StartsWith("char "));
Console.WriteLine($"Wrote {characters} characters on {font.Pages.Count} page(s) to {Path.GetFullPath(folder)}");
