/*
 * Checks FolderConfig: the rules the default text yields for one category, Load writing the
 * default file and its folders and then falling back to the default rules when the file cannot be
 * parsed, Parse refusing malformed configs, and ParseFolderPattern refusing paths that escape,
 * wildcard folders, absolute paths and a missing file pattern.
 */
using GShared;
using GShared.Networking;
using Xunit;

public class FolderConfigTests
{
    [Fact]
    public void DefaultTextSearchesTheCategoryBeforeTheFileRule()
    {
        var rules = FolderConfig.Parse(FolderConfig.DefaultText).RulesFor(AssetCategory.Head);

        // Order matters: the Head rule comes before the File rule.
        Assert.Equal([new FolderConfigRule(AssetCategory.Head, "assets/images", "*.png"), new FolderConfigRule(AssetCategory.File, "assets", "*")], rules);
    }

    [Fact]
    public void LoadWritesTheDefaultFileAndFolders_AndFallsBackOnABadFile()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(root, "folders.txt");

        var created = FolderConfig.Load(path, root);

        Assert.Equal(FolderConfig.DefaultText, File.ReadAllText(path));
        Assert.True(Directory.Exists(Path.Combine(root, "assets", "ganis")));
        Assert.True(Directory.Exists(Path.Combine(root, "levels")));
        File.WriteAllText(path, "nonsense\n");
        // After the file is overwritten with an unparseable line, Load returns the same rules
        // rather than throwing.
        Assert.Equal(created.Rules, FolderConfig.Load(path, root).Rules);
    }

    [Theory]
    [InlineData("sprite assets/*.png\nlevel levels/*")]
    [InlineData("image assets/*.png extra\nlevel levels/*")]
    [InlineData("image assets/*.png")]
    public void ParseRefusesBadConfigs(string text) =>
        Assert.Throws<InvalidDataException>(() => FolderConfig.Parse(text));

    [Theory]
    [InlineData("assets/../*.png")]
    [InlineData("ass*ts/*.png")]
    [InlineData("/srv/assets/*.png")]
    [InlineData("assets/")]
    public void ParseFolderPatternRefusesEscapesAndWildcardFolders(string path) =>
        Assert.Throws<InvalidDataException>(() => FolderConfig.ParseFolderPattern(path, 1));
}
