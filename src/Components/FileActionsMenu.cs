using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TELTATRO.FilesContext.Core.Files;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// Three-dots popover of per-file actions: the consumer's visible actions, then download
/// and delete when allowed. Closing sends focus back to the button.
/// </summary>
public class FileActionsMenu : ComponentBase, IAsyncDisposable
{
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Internal DOM ids. The random part stays the same for this instance: it ties a disabled
    /// item to the text of its reason.
    /// </summary>
    private readonly string _id = $"b3files-menu-{Guid.NewGuid():N}";

    private ElementReference _button;
    private ElementReference _menu;
    private FilesScript? _script;
    private bool _isOpen;
    private bool _focusFirst;
    /// <summary>
    /// Starts at zero, so the first non-zero OpenRequest always opens the menu.
    /// </summary>
    private int _lastOpenRequest;

    [Parameter, EditorRequired]
    public FileEntry Entry { get; set; } = default!;

    /// <summary>
    /// The caller's actions; only those visible in the current context are
    /// listed.
    /// </summary>
    [Parameter]
    public IReadOnlyList<FileTileAction> Actions { get; set; } = [];

    /// <summary>How many files the actions act on, repeated in the labels. 1 by default.</summary>
    [Parameter]
    public int TargetCount { get; set; } = 1;

    /// <summary>
    /// The files acted on, handed with the entry to the actions' predicates.
    /// </summary>
    [Parameter]
    public Func<IReadOnlyList<FileEntry>> Targets { get; set; } = () => [];

    [Parameter]
    public bool AllowDownload { get; set; }

    [Parameter]
    public EventCallback OnDownload { get; set; }

    [Parameter]
    public bool AllowDelete { get; set; }

    [Parameter]
    public EventCallback OnDelete { get; set; }

    /// <summary>
    /// Raised with the caller's action chosen in the menu.
    /// </summary>
    [Parameter]
    public EventCallback<FileTileAction> OnAction { get; set; }

    /// <summary>
    /// The declarative way to <see cref="Open"/>: each new non-zero value opens
    /// the menu and puts focus in it.
    /// </summary>
    [Parameter]
    public int OpenRequest { get; set; }

    /// <summary>
    /// Zero or a negative count reads as a single file.
    /// </summary>
    private string DownloadLabel => TargetCount <= 1
        ? "Download"
        : $"Download {TargetCount} files as a zip";

    private string DeleteLabel => TargetCount <= 1
        ? "Delete"
        : $"Delete {TargetCount} files";

    private string LabelOf(FileTileAction action, FileTileActionContext context)
    {
        var label = action.LabelIn(context);
        if (label is not null) return label; // the action decides for itself
        // A label the action supplies wins; otherwise single-file actions and counts of one or
        // less keep the bare label, and only larger counts get the suffix, e.g. 3 gives "Rename (3
        // files)".
        return action.SingleFile || TargetCount <= 1
            ? action.Label
            : $"{action.Label} ({TargetCount} files)";
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The same text names both the trigger and the menu it opens.
        var menuLabel = "Actions for " + Entry.Name;

        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "b3files-menu-button");
        builder.AddAttribute(3, "aria-haspopup", "menu");
        builder.AddAttribute(4, "aria-expanded", _isOpen ? "true" : "false");
        builder.AddAttribute(5, "aria-label", menuLabel);
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddElementReferenceCapture(7, reference => _button = reference);
        builder.AddContent(8, "⋯");
        builder.CloseElement();

        // While closed only the trigger is rendered; the veil and the list are removed from the
        // DOM.
        if (!_isOpen)
        {
            return;
        }

        // Targets is read once per render and the same context serves visibility, reason and label
        // for every action.
        var context = new FileTileActionContext(Entry, Targets());
        var reasonIndex = 0;

        // Dismissing veil: a click or a right click outside closes the menu.
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "b3files-menu-dismiss");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(12, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        // Suppresses the browser's own context menu, so a right click outside only closes this
        // one.
        builder.AddEventPreventDefaultAttribute(13, "oncontextmenu", true);
        builder.CloseElement();

        builder.OpenElement(15, "ul");
        builder.AddAttribute(16, "class", "b3files-menu");
        builder.AddAttribute(17, "role", "menu");
        builder.AddAttribute(18, "aria-label", menuLabel);
        builder.AddAttribute(19, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        // Keeps Escape, Tab and the arrow keys from reaching handlers further up the page while
        // the menu has focus.
        builder.AddEventStopPropagationAttribute(20, "onkeydown", true);
        builder.AddElementReferenceCapture(21, reference => _menu = reference);

        // Order is fixed: consumer actions in their given order, then download, then delete last.
        foreach (var action in Actions.Where(candidate => candidate.IsVisible(context)))
        {
            var reason = action.DisabledReasonIn(context);
            // The index grows for every visible action, enabled or not, so each reason id is
            // unique within the instance while only the disabled items use theirs.
            var reasonId = $"{_id}-reason-{reasonIndex++}";

            if (reason is null)
            {
                builder.OpenElement(22, "li");
                builder.AddAttribute(23, "role", "none");
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "type", "button");
                builder.AddAttribute(26, "role", "menuitem");
                builder.AddAttribute(27, "title", action.Title);
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => Choose(() => OnAction.InvokeAsync(action))));
                builder.AddContent(29, LabelOf(action, context));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Unavailable: stays focusable and announces its reason.
                builder.OpenElement(30, "li");
                builder.AddAttribute(31, "role", "none");
                // A disabled item stays a button with no click handler, so it can be focused and
                // reached by the arrow keys but choosing it does nothing.
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "type", "button");
                builder.AddAttribute(34, "role", "menuitem");
                builder.AddAttribute(35, "class", "is-disabled");
                builder.AddAttribute(36, "aria-disabled", "true");
                builder.AddAttribute(37, "aria-describedby", reasonId);
                builder.AddAttribute(38, "title", reason);
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", "b3files-menu-label");
                builder.AddContent(41, LabelOf(action, context));
                builder.CloseElement();
                builder.OpenElement(42, "span");
                builder.AddAttribute(43, "id", reasonId);
                builder.AddAttribute(44, "class", "b3files-menu-reason");
                // Hidden from direct reading so the reason is spoken once, through the button's
                // aria-describedby, which still takes its text from a hidden element.
                builder.AddAttribute(45, "aria-hidden", "true");
                builder.AddContent(46, reason);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        if (AllowDownload)
        {
            builder.OpenElement(47, "li");
            builder.AddAttribute(48, "role", "none");
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            builder.AddAttribute(51, "role", "menuitem");
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Choose(OnDownload.InvokeAsync)));
            builder.AddContent(53, DownloadLabel);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (AllowDelete)
        {
            builder.OpenElement(54, "li");
            builder.AddAttribute(55, "role", "none");
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "type", "button");
            builder.AddAttribute(58, "role", "menuitem");
            builder.AddAttribute(59, "class", "is-danger");
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Choose(OnDelete.InvokeAsync)));
            builder.AddContent(61, DeleteLabel);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // Zero means no request, and a value equal to the last one handled is ignored, so a parent
        // re-rendering with an unchanged OpenRequest never reopens a menu the user has closed.
        if (OpenRequest == 0 || OpenRequest == _lastOpenRequest)
        {
            return;
        }

        _lastOpenRequest = OpenRequest;
        _isOpen = true;
        // Focus is placed by the render that follows these parameters, in OnAfterRenderAsync.
        _focusFirst = true;
    }

    /// <summary>Opening from the parent component; the first item takes focus on render.</summary>
    public void Open()
    {
        _isOpen = true;
        _focusFirst = true;
        // A programmatic open needs the explicit re-render.
        StateHasChanged();
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Once per opening: the re-renders that follow must not take back
        // focus placed elsewhere.
        if (!_focusFirst || !_isOpen)
        {
            return;
        }

        _focusFirst = false;
        // The script wrapper is created on first use and shared with the key handler; DisposeAsync
        // releases it only if it exists.
        _script ??= new FilesScript(JS);
        // The menu anchored under its button.
        await _script.Invoke("placeMenu", _menu);
        // The navigation keys stay with the menu element.
        await _script.Invoke("keepKeysInside", _menu, new[] { "ArrowDown", "ArrowUp", "Home", "End" });
        // The first item takes focus: a menu that opens without it can be
        // navigated with the pointer only.
        await _script.Invoke("focusMenuItem", _menu, 0);
    }

    private void Toggle()
    {
        if (_isOpen)
        {
            _isOpen = false; // button's own onclick — focus is still on the trigger here
            return;
        }
        // Open already asks for a render, so an opening click and a programmatic open behave
        // alike.
        Open();
    }

    private void Close() => _isOpen = false;

    private async Task Choose(Func<Task> action)
    {
        // Closed and refocused before the action runs, so any focus the action moves elsewhere
        // stays where it put it.
        _isOpen = false;
        // Focus back to the trigger — which may not be mounted (the toolbar hides with an
        // empty selection): the DOM refusing the focus must not derail the action that follows.
        await FocusButton();
        await action();
    }

    private async Task FocusButton()
    {
        // Any failure to focus is swallowed, whatever its cause, so closing never throws.
        try { await _button.FocusAsync(); }
        catch (Exception) { }
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "Escape":
            case "Tab":
                // Escape and Tab close without acting; keyboard navigation is not trapped
                // and focus goes back to the button.
                _isOpen = false;
                // Queues the render that removes the list before focus moves back to the button.
                StateHasChanged();
                await FocusButton();
                break;
            case "ArrowDown":
                await Script().Invoke("moveMenuFocus", _menu, 1);
                break;
            case "ArrowUp":
                await Script().Invoke("moveMenuFocus", _menu, -1);
                break;
            case "Home":
                await Script().Invoke("focusMenuItem", _menu, 0);
                break;
            case "End":
                await Script().Invoke("focusMenuItem", _menu, -1);
                break;
        }
    }

    private FilesScript Script() => _script ??= new FilesScript(JS);

    public async ValueTask DisposeAsync()
    {
        if (_script is not null)
        {
            await _script.DisposeAsync();
        }
    }
}
