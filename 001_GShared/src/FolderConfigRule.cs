using GShared.Networking;

namespace GShared;

/// <summary>One line of <c>folders.txt</c>: where to look for a category, as folder and file wildcard.</summary>
public sealed record FolderConfigRule(AssetCategory Category, string Folder, string FilePattern);
