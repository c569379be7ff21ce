using TELTATRO.FilesContext.Core.Files;

namespace TELTATRO.FilesContext.Core.Stores;

/// <summary>Whether a store can be read now. FileBin shows each state in its own words.</summary>
public enum FileStoreState
{
    Ready,
    NotConfigured,
    Unavailable,
}

public enum FileWatchState
{
    Inactive,
    Watching,
}

/// <summary>Reads a store. Every path is relative to the store's root.</summary>
public interface IFileQueries
{
    /// <summary>Read afresh on each call, so a store that comes back is seen at once.</summary>
    FileStoreState State { get; }
    Task<FileListing> List(string relativeFolder, CancellationToken token = default);
    Task<IReadOnlyList<FileEntry>> ListRecursive(string relativeFolder, CancellationToken token = default);
    Task<FileEntry?> Find(string relativePath, CancellationToken token = default);
    Task<Stream> OpenRead(string relativePath, CancellationToken token = default);
    Task<byte[]> ReadBytes(string relativePath, CancellationToken token = default);

    /// <summary>An address the browser can load the file from, or null when the store serves none.</summary>
    string? URLFor(string relativePath);
}

/// <summary>Changes a store. A refusal comes as a FileRefusedException whose message is for the user.</summary>
public interface IFileCommands
{
    Task<FileEntry> Upload(FileUpload upload, IProgress<FileTransferProgress>? progress = null,
        CancellationToken token = default);
    Task Delete(string relativePath, CancellationToken token = default);

    /// <summary>Writes the files into destination as one zip, under their relative paths.</summary>
    Task WriteZip(IReadOnlyList<string> relativePaths, Stream destination,
        IProgress<FileTransferProgress>? progress = null, CancellationToken token = default);
}

/// <summary>Tells of changes made to a store from anywhere, so open views can reload.</summary>
public interface IFileChangeSource
{
    FileWatchState State { get; }

    /// <summary>Raised with the relative folder in which something changed, on any thread.</summary>
    event Action<string>? Changed;
}
