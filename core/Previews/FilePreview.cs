namespace TELTATRO.FilesContext.Core.Previews;

public enum FilePreviewKind
{
    Image,
    Video,
    Pdf,
    Text,
    Unavailable,
}

/// <summary>
/// How to show a file: a URL for media and PDF, the text itself for text, neither when there is no
/// preview.
/// </summary>
public sealed record FilePreview(FilePreviewKind Kind, string? URL, string? Text);

/// <summary>
/// Makes a preview for files a browser cannot show by itself. Several may be registered; the first
/// that gives one wins.
/// </summary>
public interface IFilePreviewProvider
{
    bool CanPreview(string relativePath);
    Task<FilePreview?> Preview(string relativePath);
}

/// <summary>What a browser shows by itself, by the file's extension.</summary>
public static class NativePreviewKind
{
    private static readonly Dictionary<string, FilePreviewKind> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = FilePreviewKind.Image, [".jpg"] = FilePreviewKind.Image, [".jpeg"] = FilePreviewKind.Image,
        [".gif"] = FilePreviewKind.Image, [".webp"] = FilePreviewKind.Image, [".svg"] = FilePreviewKind.Image,
        [".bmp"] = FilePreviewKind.Image,
        [".mp4"] = FilePreviewKind.Video, [".webm"] = FilePreviewKind.Video,
        [".pdf"] = FilePreviewKind.Pdf,
        [".txt"] = FilePreviewKind.Text, [".md"] = FilePreviewKind.Text, [".csv"] = FilePreviewKind.Text,
        [".json"] = FilePreviewKind.Text, [".log"] = FilePreviewKind.Text,
    };

    /// <summary>Null for a file only a provider can preview.</summary>
    public static FilePreviewKind? Of(string path) =>
        Kinds.TryGetValue(Path.GetExtension(path), out var kind) ? kind : null;
}
