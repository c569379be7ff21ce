using TELTATRO.FilesContext.Core.Keys;

namespace TELTATRO.FilesContext.Core.Stores;

/// <summary>
/// Watches a folder and everything below it for names that come, go or change; not for writes, so
/// one upload does not set off a reload for each chunk it writes.
/// </summary>
public sealed class FolderChangeSource : IFileChangeSource, IDisposable
{
    private readonly string _root;
    private readonly FileSystemWatcher? _watcher;

    public FolderChangeSource(string folder)
    {
        _root = Path.GetFullPath(folder);
        // A folder that is not there cannot be watched; the source stays Inactive rather than failing
        // the host's start.
        if (!Directory.Exists(_root)) return;
        _watcher = new FileSystemWatcher(_root)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
        };
        _watcher.Created += Raise;
        _watcher.Deleted += Raise;
        _watcher.Renamed += Raise;
        _watcher.EnableRaisingEvents = true;
    }

    public FileWatchState State => _watcher is null ? FileWatchState.Inactive : FileWatchState.Watching;

    public event Action<string>? Changed;

    /// <summary>Reports the folder the change happened in, relative to the watched one.</summary>
    private void Raise(object sender, FileSystemEventArgs e) =>
        Changed?.Invoke(RelativePath.Parent(Path.GetRelativePath(_root, e.FullPath)));

    public void Dispose() => _watcher?.Dispose();
}
