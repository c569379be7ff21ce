namespace TELTATRO.FilesContext.Core.Files;

/// <summary>
/// What one folder holds: its files, and its subfolders by name only, since a name is all a tree
/// needs to show and to build the child's path from.
/// </summary>
public sealed record FileListing(string Folder, IReadOnlyList<FileEntry> Files, IReadOnlyList<string> SubFolders)
{
    /// <summary>A folder with nothing in it, which is also how a folder that is not there lists.</summary>
    public static FileListing Empty(string folder) => new(folder, [], []);
}
