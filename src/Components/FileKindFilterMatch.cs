using TELTATRO.FilesContext.Core.Files;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>Which file kinds each filter entry shows, and the words for it.</summary>
public static class FileKindFilterMatch {
    /// <summary>
    /// Documents also covers PDFs. Any filter not named here, such as All, lets every kind through.
    /// </summary>
    public static bool Matches(FileKindFilter filter, FileKind kind) => filter switch {
        FileKindFilter.Images => kind is FileKind.Image,
        FileKindFilter.Video => kind is FileKind.Video,
        FileKindFilter.Audio => kind is FileKind.Audio,
        FileKindFilter.Documents => kind is FileKind.Document or FileKind.Pdf,
        _ => true,
    };

    /// <summary>
    /// Entries are listed in ascending order of their enum values, so renumbering FileKindFilter
    /// reorders them.
    /// </summary>
    public static IReadOnlyList<FileKindFilter> All { get; } = Enum.GetValues<FileKindFilter>();

    /// <summary>
    /// A new filter needs a case here, in Matches and in NoneHereText, or it falls to each
    /// catch-all.
    /// </summary>
    public static string Label(FileKindFilter filter) => filter switch {
        FileKindFilter.Images => "Images",
        FileKindFilter.Video => "Video",
        FileKindFilter.Audio => "Audio",
        FileKindFilter.Documents => "Documents",
        _ => "All",
    };

    /// <summary>The empty state's lead when a filter hides every file but the folder is not empty.</summary>
    public static string NoneHereText(FileKindFilter filter) => filter switch {
        FileKindFilter.Images => "No images in this folder.",
        FileKindFilter.Video => "No video in this folder.",
        FileKindFilter.Audio => "No audio in this folder.",
        FileKindFilter.Documents => "No documents in this folder.",
        _ => "No files in this folder match.",
    };
}
