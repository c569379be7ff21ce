namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// An IProgress whose receipt happens exactly once per Report and is always invoked.
/// </summary>
public sealed class CallbackProgress<T> : IProgress<T> {
    private readonly Action<T> _onReport;
    public CallbackProgress(Action<T> onReport) => _onReport = onReport;
    /// <summary>
    /// Runs on the reporting thread, unlike Progress&lt;T&gt;, which posts to the captured context,
    /// so UI updates must be marshalled by the callback.
    /// </summary>
    public void Report(T value) => _onReport(value);
}
