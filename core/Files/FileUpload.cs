namespace TELTATRO.FilesContext.Core.Files;

/// <summary>
/// One file to add to <paramref name="Folder"/>. SizeBytes is what the sender announced, so progress
/// has a total before any byte is read.
/// </summary>
public sealed record FileUpload(string Folder, string FileName, Stream Content, long SizeBytes);
