using System.IO.Compression;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Policies;

namespace TELTATRO.FilesContext.Core.Stores;

/// <summary>
/// A store over a folder on disk. A path that fails FileKeys.IsPlainRelativePath throws
/// ArgumentException before the disk is touched, so nothing outside the folder can be named.
/// </summary>
public sealed class FolderFileStore(string folder, string? urlBase = null) : IFileQueries, IFileCommands
{
    private const int ChunkBytes = 81_920;

    private readonly string _root = Path.GetFullPath(folder);

    /// <summary>Ready while the folder is there, so a drive that comes back is seen on the next read.</summary>
    public FileStoreState State => Directory.Exists(_root) ? FileStoreState.Ready : FileStoreState.Unavailable;

    /// <summary>A folder that is not there lists empty, which is how FileBin tells it has gone.</summary>
    public Task<FileListing> List(string relativeFolder, CancellationToken token = default)
    {
        var directory = new DirectoryInfo(FullPath(relativeFolder));
        if (!directory.Exists) return Task.FromResult(FileListing.Empty(relativeFolder));
        var files = directory.EnumerateFiles().Select(EntryOf).ToList();
        var subFolders = directory.EnumerateDirectories().Select(sub => sub.Name).ToList();
        return Task.FromResult(new FileListing(RelativePath.Normalize(relativeFolder), files, subFolders));
    }

    public Task<IReadOnlyList<FileEntry>> ListRecursive(string relativeFolder, CancellationToken token = default)
    {
        var directory = new DirectoryInfo(FullPath(relativeFolder));
        IReadOnlyList<FileEntry> files = directory.Exists
            ? directory.EnumerateFiles("*", SearchOption.AllDirectories).Select(EntryOf).ToList()
            : [];
        return Task.FromResult(files);
    }

    public Task<FileEntry?> Find(string relativePath, CancellationToken token = default)
    {
        var file = new FileInfo(FullPath(relativePath));
        return Task.FromResult(file.Exists ? EntryOf(file) : null);
    }

    public Task<Stream> OpenRead(string relativePath, CancellationToken token = default) =>
        Task.FromResult<Stream>(new FileStream(FullPath(relativePath), FileMode.Open, FileAccess.Read,
            FileShare.Read, ChunkBytes, FileOptions.Asynchronous));

    public Task<byte[]> ReadBytes(string relativePath, CancellationToken token = default) =>
        File.ReadAllBytesAsync(FullPath(relativePath), token);

    /// <summary>Each segment is escaped on its own, so the '/' separators survive.</summary>
    public string? URLFor(string relativePath) =>
        urlBase is null ? null
            : urlBase.TrimEnd('/') + "/" + string.Join('/', RelativePath.Segments(relativePath).Select(Uri.EscapeDataString));

    /// <summary>
    /// Never replaces a file: CreateNew refuses one that is there. A copy that fails part way
    /// deletes what it wrote, so no half file is left to look like a whole one.
    /// </summary>
    public async Task<FileEntry> Upload(FileUpload upload, IProgress<FileTransferProgress>? progress = null,
        CancellationToken token = default)
    {
        var name = upload.FileName;
        if (name.Length == 0 || name.IndexOfAny(['/', '\\']) >= 0 || !FileKeys.IsPlainRelativePath(name))
            throw new FileRefusedException($"{name} is not a plain file name, so it was not uploaded.");
        var relativePath = RelativePath.Normalize(upload.Folder + "/" + name);
        var path = FullPath(relativePath);

        FileStream target;
        try
        {
            target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, ChunkBytes,
                FileOptions.Asynchronous);
        }
        catch (IOException) when (File.Exists(path))
        {
            throw new FileRefusedException($"{name} is already in this folder, so it was not uploaded.");
        }

        try
        {
            await using (target)
                await Copy(upload.Content, target, name, 0, upload.SizeBytes, progress, token);
        }
        catch
        {
            File.Delete(path);
            throw;
        }
        var stored = new FileInfo(path);
        progress?.Report(new FileTransferProgress(name, stored.Length, stored.Length));
        return EntryOf(stored);
    }

    public Task Delete(string relativePath, CancellationToken token = default)
    {
        File.Delete(FullPath(relativePath));
        return Task.CompletedTask;
    }

    /// <summary>The destination is left open: the caller still has to read the zip back out of it.</summary>
    public async Task WriteZip(IReadOnlyList<string> relativePaths, Stream destination,
        IProgress<FileTransferProgress>? progress = null, CancellationToken token = default)
    {
        var files = relativePaths.Select(path => (Path: RelativePath.Normalize(path), File: new FileInfo(FullPath(path))))
            .ToList();
        var total = files.Sum(file => file.File.Length);
        long done = 0;
        using (var zip = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (path, file) in files)
            {
                await using var source = file.OpenRead();
                await using var entry = zip.CreateEntry(path).Open();
                done = await Copy(source, entry, path, done, total, progress, token);
            }
        }
    }

    /// <summary>Copies in chunks, reporting the running total after each.</summary>
    private static async Task<long> Copy(Stream source, Stream target, string name, long done, long total,
        IProgress<FileTransferProgress>? progress, CancellationToken token)
    {
        var buffer = new byte[ChunkBytes];
        for (int read; (read = await source.ReadAsync(buffer, token)) > 0;)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), token);
            done += read;
            progress?.Report(new FileTransferProgress(name, done, total));
        }
        return done;
    }

    private string FullPath(string relativePath)
    {
        if (!FileKeys.IsPlainRelativePath(relativePath))
            throw new ArgumentException($"{relativePath} is not a plain path inside the store.", nameof(relativePath));
        return Path.Combine([_root, .. RelativePath.Segments(relativePath)]);
    }

    private FileEntry EntryOf(FileInfo file)
    {
        var relativePath = Path.GetRelativePath(_root, file.FullName).Replace(Path.DirectorySeparatorChar, '/');
        return new FileEntry(relativePath, FileKindByExtension.Of(file.Name), file.Length,
            new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero));
    }
}
