using TELTATRO.FilesContext.Core.Files;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// An action offered on a file tile. A <see cref="SingleFile"/> action acts on the invoked file alone; any other
/// action acts on the whole selection.
/// </summary>
public sealed record FileTileAction(
    string Label,
    Func<FileTileActionContext, Task> Run,
    Func<FileTileActionContext, bool>? IsVisibleFor = null,
    string? Title = null,
    Func<FileTileActionContext, string?>? DisabledReason = null,
    bool SingleFile = false,
    Func<FileTileActionContext, string?>? LabelFor = null)
{
    /// <summary>The context with <see cref="FileTileActionContext.Targets"/> resolved for this action.</summary>
    public FileTileActionContext ContextFor(FileTileActionContext context) =>
        context with { Targets = SingleFile ? new[] { context.InvokedOn } : context.Selection };

    /// <summary>
    /// Each member resolves the context first, so callbacks only ever see this action's Targets.
    /// Because `with` copies, the caller's context stays unchanged. With no predicate the action is
    /// always visible.
    /// </summary>
    public bool IsVisible(FileTileActionContext context) => IsVisibleFor?.Invoke(ContextFor(context)) ?? true;

    public string? DisabledReasonIn(FileTileActionContext context) => DisabledReason?.Invoke(ContextFor(context));

    public string? LabelIn(FileTileActionContext context) => LabelFor?.Invoke(ContextFor(context));

    /// <summary>
    /// For a single-file action this is a one-element list holding InvokedOn, whether or not that
    /// file is in Selection.
    /// </summary>
    public IReadOnlyList<FileEntry> TargetsOf(FileTileActionContext context) => ContextFor(context).Targets;

    public Task Invoke(FileTileActionContext context) => Run(ContextFor(context));
}

/// <summary>
/// One tile action's context: the file the action was invoked on and the current <see cref="Selection"/>.
/// <see cref="Targets"/> is exactly what a resolved action acts on.
/// </summary>
public sealed record FileTileActionContext(FileEntry InvokedOn, IReadOnlyList<FileEntry> Selection)
{
    /// <summary>What a resolved action operates on — <see cref="Selection"/> if the action isn't single-file, or the invoking file alone.</summary>
    public IReadOnlyList<FileEntry> Targets { get; init; } = Selection;
}
