namespace TELTATRO.FilesContext.Core.Keys;

/// <summary>
/// Paths relative to a store's root, always '/'-separated once normalized, so that "a\b", "a/b/"
/// and "/a//b" name one folder. Comparisons ignore case, as every path comparison of the views does.
/// </summary>
public static class RelativePath
{
    private static readonly char[] Separators = ['/', '\\'];

    /// <summary>Never throws: null gives "", the store's root.</summary>
    public static string Normalize(string? path) => string.Join('/', Segments(path));

    public static string[] Segments(string? path) =>
        (path ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The last segment; "" for the root.</summary>
    public static string Name(string? path) => Segments(path).LastOrDefault() ?? "";

    /// <summary>The folder holding the path; "" at the top.</summary>
    public static string Parent(string? path)
    {
        var segments = Segments(path);
        return string.Join('/', segments.Take(segments.Length - 1));
    }

    /// <summary>
    /// Whether path is root itself or lies below it. The root "" holds everything; "ab" is not under
    /// "a", since only whole segments count.
    /// </summary>
    public static bool IsUnder(string? path, string? root)
    {
        var normalizedPath = Normalize(path);
        var normalizedRoot = Normalize(root);
        return normalizedRoot.Length == 0
            || normalizedPath.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase)
            || normalizedPath.StartsWith(normalizedRoot + "/", StringComparison.OrdinalIgnoreCase);
    }
}
