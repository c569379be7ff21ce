using TELTATRO.FilesContext.Core.Files;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// One request for the preview dialog to show a file, together with the files of its folder.
/// </summary>
public sealed record FileOpenRequest(FileEntry Entry, IReadOnlyList<FileEntry> FolderFiles);
