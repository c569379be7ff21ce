namespace TELTATRO.FilesContext.Core.Keys;

/// <summary>The check every path passes before a store touches the disk with it.</summary>
public static class FileKeys
{
    /// <summary>
    /// False for anything that could leave the store: a rooted path, a drive or stream colon, a "."
    /// or ".." segment, or a control character. "" is the whole store, and plain.
    /// </summary>
    public static bool IsPlainRelativePath(string? path) =>
        path is not null
        && !path.StartsWith('/') && !path.StartsWith('\\')
        && !path.Contains(':')
        && !path.Any(char.IsControl)
        && !RelativePath.Segments(path).Any(segment => segment is "." or "..");
}
