using GShared.Networking;

namespace GShared;

/// <summary>
/// Parsed representation of <c>folders.txt</c>: the list of where a server looks for each
/// asset category, in search order (the first existing match wins).
///
/// File format (one rule per line, <c>#</c> starts a comment, blank lines are ignored):
/// <code>
/// &lt;type&gt;  &lt;folder&gt;/&lt;wildcard&gt;
/// </code>
/// <c>&lt;type&gt;</c> is one of <c>gan, file, image, head, body, sound, level</c>;
/// <c>head</c> maps to the Head asset and <c>body</c> to the Body asset. <c>&lt;folder&gt;</c> is relative to
/// the data directory and may be nested; wildcards are only allowed in the filename part, never
/// in folder names.
/// </summary>
public sealed class FolderConfig
{
    private static readonly Dictionary<string, AssetCategory> TokenToCategory =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["file"] = AssetCategory.File,
            ["gan"] = AssetCategory.Gan,
            ["image"] = AssetCategory.Image,
            ["head"] = AssetCategory.Head,
            ["body"] = AssetCategory.Body,
            ["sound"] = AssetCategory.Sound,
            ["level"] = AssetCategory.Level,
        };

    private FolderConfig(List<FolderConfigRule> rules)
    {
        Rules = rules;
        LevelFolders = rules.Where(r => r.Category == AssetCategory.Level)
            .Select(r => r.Folder).Distinct(StringComparer.Ordinal).ToList();

        var roots = new List<(AssetCategory Category, string Folder)>();
        foreach (var rule in rules)
        {
            if (!roots.Contains((rule.Category, rule.Folder)))
                roots.Add((rule.Category, rule.Folder));
        }
        DistinctRoots = roots;
    }

    public IReadOnlyList<FolderConfigRule> Rules { get; }

    /// <summary>Distinct folders declared for the level category (at least one is required).</summary>
    public IReadOnlyList<string> LevelFolders { get; }

    /// <summary>Every distinct (category, folder) pair, in rule order (for directory manifests).</summary>
    public IReadOnlyList<(AssetCategory Category, string Folder)> DistinctRoots { get; }

    /// <summary>Default file contents written when no folders.txt exists yet.</summary>
    public static string DefaultText =>
        "# Folder configuration — one rule per line: <type> <folder>/<wildcard>\n" +
        "# Types: gan, file, image, head, body, sound, level.\n" +
        "# Paths are relative to the server's data/ directory and are searched in order.\n" +
        "gan assets/ganis/*.gan\n" +
        "image assets/images/*.png\n" +
        "head assets/images/*.png\n" +
        "body assets/images/*.png\n" +
        "sound assets/sounds/*.wav\n" +
        "file assets/*\n" +
        "level levels/*\n";

    public static bool CategoryFromToken(string token, out AssetCategory category)
        => TokenToCategory.TryGetValue(token, out category);

    public IReadOnlyList<FolderConfigRule> RulesFor(AssetCategory category)
    {
        return category == AssetCategory.File
            ? Rules.Where(r => r.Category == AssetCategory.File).ToList()
            : Rules.Where(r => r.Category == category).Concat(
                Rules.Where(r => r.Category == AssetCategory.File)).ToList();
    }

    /// <summary>Parses folders.txt content. Throws <see cref="InvalidDataException"/> on bad input.</summary>
    public static FolderConfig Parse(string text)
    {
        List<FolderConfigRule> rules = new();
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;

            string[] parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                throw new InvalidDataException($"line {i + 1}: expected \"<type> <folder>/<wildcard>\", got \"{line}\".");

            if (!CategoryFromToken(parts[0], out AssetCategory category))
                throw new InvalidDataException($"line {i + 1}: unknown type \"{parts[0]}\" (expected one of: {string.Join(", ", TokenToCategory.Keys)}).");

            rules.Add(ParseRule(category, parts[1], i + 1));
        }

        if (!rules.Any(r => r.Category == AssetCategory.Level))
            throw new InvalidDataException("at least one \"level\" rule is required.");

        return new FolderConfig(rules);
    }

    private static FolderConfigRule ParseRule(AssetCategory category, string path, int lineNumber)
    {
        (string folder, string filePattern) = ParseFolderPattern(path, lineNumber);

        return new FolderConfigRule(category, folder, filePattern);
    }

    /// <summary>
    /// Parses <c>&lt;folder&gt;/&lt;wildcard&gt;</c>: normalizes separators, rejects absolute/escaping paths,
    /// wildcards in folder segments, and requires a filename wildcard.
    /// </summary>
    public static (string Folder, string FilePattern) ParseFolderPattern(string path, int lineNumber)
    {
        string normalized = path.Replace('\\', '/');
        if (normalized.Contains('\0'))
            throw new InvalidDataException($"line {lineNumber}: path contains a NUL character.");
        if (Path.IsPathRooted(normalized) || normalized.StartsWith('/'))
            throw new InvalidDataException($"line {lineNumber}: \"{path}\" must be relative to the data directory.");

        int slash = normalized.LastIndexOf('/');
        if (slash < 0)
            throw new InvalidDataException($"line {lineNumber}: \"{path}\" needs a folder and a wildcard (e.g. images/*.png); rules directly at the data root are not allowed.");

        string folder = normalized[..slash];
        string filePattern = normalized[(slash + 1)..];
        if (filePattern.Length == 0)
            throw new InvalidDataException($"line {lineNumber}: \"{path}\" is missing the filename wildcard.");

        foreach (string segment in folder.Split('/'))
        {
            if (segment.Length == 0 || segment == "." || segment == "..")
                throw new InvalidDataException($"line {lineNumber}: \"{path}\" must not contain empty, \".\" or \"..\" segments.");
            if (segment.IndexOfAny(['*', '?']) >= 0)
                throw new InvalidDataException($"line {lineNumber}: wildcards are only allowed in the filename part of \"{path}\".");
        }

        return (folder, filePattern);
    }

    /// <summary>
    /// Loads <paramref name="path"/>, writing <see cref="DefaultText"/> there first when the file
    /// does not exist. The configured folders are created under <paramref name="dataRoot"/>.
    /// Invalid config files fall back to the defaults instead (logging a warning to the console).
    /// </summary>
    public static FolderConfig Load(string path, string dataRoot)
    {
        FolderConfig config;
        if (!File.Exists(path))
        {
            config = Parse(DefaultText);
            try
            {
                File.WriteAllText(path, DefaultText);
                Console.WriteLine($"[folders] Created default {Path.GetFileName(path)}.");
            }
            catch (Exception e)
            {
                Console.WriteLine($"[folders] Could not write default {Path.GetFileName(path)}: {e.Message}");
            }
        }
        else
        {
            try
            {
                config = Parse(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Console.WriteLine($"[folders] Failed to load {Path.GetFileName(path)}: {e.Message} — using defaults.");
                config = Parse(DefaultText);
            }
        }

        try
        {
            config.EnsureFoldersExist(dataRoot);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[folders] Could not create a configured folder: {e.Message}");
        }

        return config;
    }

    /// <summary>Creates every folder referenced by the rules under <paramref name="dataRoot"/>.</summary>
    public void EnsureFoldersExist(string dataRoot)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot));
        foreach (string folder in Rules.Select(r => r.Folder).Distinct(StringComparer.Ordinal))
        {
            string full = Path.GetFullPath(Path.Combine(root, folder));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidDataException($"folder \"{folder}\" escapes the data directory.");
            Directory.CreateDirectory(full);
        }
    }
}
