/*
 * Maps a file kind to the one word shown for it; any kind not listed here reads "File".
 */
using TELTATRO.FilesContext.Core.Files;

namespace TELTATRO.FilesContext.Blick.Components;

public static class FileKindText {
    /// <summary>The one word for a recognised kind.</summary>
    public static string Of(FileKind kind) => kind switch {
        FileKind.Image => "Image",
        FileKind.Video => "Video",
        FileKind.Audio => "Audio",
        FileKind.Document => "Document",
        FileKind.Pdf => "PDF",
        _ => "File",
    };
}
