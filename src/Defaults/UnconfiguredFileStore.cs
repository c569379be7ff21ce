/*
 * Serves as both the query store and the command store when no real store is registered. Reads
 * answer as an empty store would: an empty listing for the asked folder, no entries, no match and
 * no URL. Every call that needs file content or would change files throws
 * InvalidOperationException carrying NotConfiguredMessage, so callers get a visible failure rather
 * than a silent no-op.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.FilesContext.Blick.Defaults;

/// <summary>A store says it has no backing yet; it never invents one.</summary>
public sealed class UnconfiguredFileStore : IFileQueries, IFileCommands {
    public const string NotConfiguredMessage = "No file store is configured.";

    /// <summary>
    /// Views can read this state to tell a missing store apart from a store that is merely empty.
    /// </summary>
    public FileStoreState State => FileStoreState.NotConfigured;

    public Task<FileListing> List(string relativeFolder, CancellationToken token = default) =>
        Task.FromResult(FileListing.Empty(relativeFolder));

    public Task<IReadOnlyList<FileEntry>> ListRecursive(string relativeFolder, CancellationToken token = default) =>
        Task.FromResult<IReadOnlyList<FileEntry>>(Array.Empty<FileEntry>());

    public Task<FileEntry?> Find(string relativePath, CancellationToken token = default) =>
        Task.FromResult<FileEntry?>(null);

    /// <summary>
    /// The expression body throws at the call itself, before any Task exists, so the exception
    /// surfaces at the call site rather than on await; the same holds for every throwing member
    /// below.
    /// </summary>
    public Task<Stream> OpenRead(string relativePath, CancellationToken token = default) =>
        throw new InvalidOperationException(NotConfiguredMessage);

    public Task<byte[]> ReadBytes(string relativePath, CancellationToken token = default) =>
        throw new InvalidOperationException(NotConfiguredMessage);

    /// <summary>
    /// Null means no address exists for the file.
    /// </summary>
    public string? URLFor(string relativePath) => null;

    public Task<FileEntry> Upload(FileUpload upload, IProgress<FileTransferProgress>? progress = null,
        CancellationToken token = default) => throw new InvalidOperationException(NotConfiguredMessage);

    public Task<FileEntry> CopyInto(string sourceRelativePath, string destinationFolder,
        CancellationToken token = default) => throw new InvalidOperationException(NotConfiguredMessage);

    public Task Delete(string relativePath, CancellationToken token = default) =>
        throw new InvalidOperationException(NotConfiguredMessage);

    public Task EnsureFolder(string relativeFolder, CancellationToken token = default) =>
        throw new InvalidOperationException(NotConfiguredMessage);

    public Task WriteZip(IReadOnlyList<string> relativePaths, Stream destination,
        IProgress<FileTransferProgress>? progress = null, CancellationToken token = default) =>
        throw new InvalidOperationException(NotConfiguredMessage);
}
