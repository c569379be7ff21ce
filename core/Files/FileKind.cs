/*
 * Names the kinds a file can be and sorts a path into one by looking up its extension in a table.
 * Path.GetExtension supplies the key with its dot, and the lookup ignores case, so "photo.JPG" and
 * "photo.jpg" both come out as Image.
 */
namespace TELTATRO.FilesContext.Core.Files;

/// <summary>
/// What a file is, by its extension.
/// </summary>
public enum FileKind
{
    /// <summary>
    /// Being first, Other is the value 0, so a FileKind that was never set reads as Other.
    /// </summary>
    Other,
    Image,
    Gif,
    Video,
    Audio,
    Document,
    /// <summary>
    /// Pdf is kept apart from Document; only ".pdf" maps to it.
    /// </summary>
    Pdf,
}

/// <summary>Maps a file's extension to its <see cref="FileKind"/>; case does not matter.</summary>
public static class FileKindByExtension
{
    /// <summary>
    /// Keys carry the leading dot because Path.GetExtension returns it. A path such as "notes" has
    /// no extension, so GetExtension gives "", which matches no key.
    /// </summary>
    private static readonly Dictionary<string, FileKind> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = FileKind.Image, [".jpeg"] = FileKind.Image, [".png"] = FileKind.Image, [".webp"] = FileKind.Image,
        [".bmp"] = FileKind.Image, [".svg"] = FileKind.Image, [".tif"] = FileKind.Image, [".tiff"] = FileKind.Image,
        [".gif"] = FileKind.Image,
        [".mp4"] = FileKind.Video, [".webm"] = FileKind.Video, [".mov"] = FileKind.Video, [".mkv"] = FileKind.Video,
        [".avi"] = FileKind.Video, [".m4v"] = FileKind.Video,
        [".mp3"] = FileKind.Audio, [".wav"] = FileKind.Audio, [".ogg"] = FileKind.Audio, [".flac"] = FileKind.Audio,
        [".m4a"] = FileKind.Audio, [".aac"] = FileKind.Audio,
        [".doc"] = FileKind.Document, [".docx"] = FileKind.Document, [".xls"] = FileKind.Document,
        [".xlsx"] = FileKind.Document, [".ppt"] = FileKind.Document, [".pptx"] = FileKind.Document,
        [".odt"] = FileKind.Document, [".ods"] = FileKind.Document, [".odp"] = FileKind.Document,
        [".rtf"] = FileKind.Document, [".txt"] = FileKind.Document, [".md"] = FileKind.Document,
        [".csv"] = FileKind.Document, [".json"] = FileKind.Document, [".log"] = FileKind.Document,
        [".pdf"] = FileKind.Pdf,
    };

    /// <summary>Any extension not listed, or none, is <see cref="FileKind.Other"/>.</summary>
    public static FileKind Of(string path) => Kinds.GetValueOrDefault(Path.GetExtension(path), FileKind.Other);
}
