/*
 * Never reports changes: its state stays Inactive, and handlers added to Changed are dropped,
 * never held.
 */
using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.FilesContext.Blick.Defaults;

public sealed class QuietFileChangeSource : IFileChangeSource {
    public FileWatchState State => FileWatchState.Inactive;

    public event Action<string>? Changed {
        add { }
        remove { }
    }
}
