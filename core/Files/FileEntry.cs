namespace TELTATRO.FilesContext.Core.Files;

/// <summary>
/// One file of a store. A record, so views can tell a changed file from the one they already show
/// by equality alone.
/// </summary>
public sealed record FileEntry(string RelativePath, FileKind Kind, long SizeBytes, DateTimeOffset DateModified)
{
    /// <summary>The last segment of <see cref="RelativePath"/>.</summary>
    public string Name => Keys.RelativePath.Name(RelativePath);
}
