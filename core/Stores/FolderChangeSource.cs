using TELTATRO.FilesContext.Core.Keys;

namespace TELTATRO.FilesContext.Core.Stores;

/// <summary>
/// Watches a folder and everything below it for names that come, go or change, and for writes. Each
/// folder is reported once its events have stopped for a moment, so that a file's name and size are read
/// after its writing ends, and one upload does not set off a reload for each chunk it writes.
/// </summary>
public sealed class FolderChangeSource : IFileChangeSource, IDisposable
{
    private readonly string _root;
    private readonly FileSystemWatcher? _watcher;
    private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(300);
    private readonly Dictionary<string, Timer> _pending = [];

    public FolderChangeSource(string folder)
    {
        _root = Path.GetFullPath(folder);
        // A folder that is not there cannot be watched; the source stays Inactive rather than failing
        // the host's start.
        if (!Directory.Exists(_root)) return;
        _watcher = new FileSystemWatcher(_root)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
        };
        _watcher.Created += Raise;
        _watcher.Deleted += Raise;
        _watcher.Renamed += Raise;
        _watcher.Changed += Raise;
        _watcher.EnableRaisingEvents = true;
    }

    public FileWatchState State => _watcher is null ? FileWatchState.Inactive : FileWatchState.Watching;

    public event Action<string>? Changed;

    /// <summary>
    /// Reports the folder the change happened in, relative to the watched one, once no event has come
    /// for it for <see cref="Quiet"/>: each event puts its folder's report off again.
    /// </summary>
    private void Raise(object sender, FileSystemEventArgs e)
    {
        var folder = RelativePath.Parent(Path.GetRelativePath(_root, e.FullPath));
        lock (_pending)
        {
            if (_pending.TryGetValue(folder, out var timer)) timer.Change(Quiet, Timeout.InfiniteTimeSpan);
            else _pending[folder] = new Timer(_ => Report(folder), null, Quiet, Timeout.InfiniteTimeSpan);
        }
    }

    private void Report(string folder)
    {
        lock (_pending)
        {
            if (!_pending.Remove(folder, out var timer)) return;
            timer.Dispose();
        }
        Changed?.Invoke(folder);
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        lock (_pending)
        {
            foreach (var timer in _pending.Values) timer.Dispose();
            _pending.Clear();
        }
    }
}
