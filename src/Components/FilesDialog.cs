/*
 * Draws a modal dialog over a backdrop and hands its card element to a script: openDialog runs
 * once after the first render, and closeDialog runs on disposal. Escape on the card and the close
 * button both only invoke OnClose, so the dialog stays on screen until the parent stops rendering
 * it.
 */
using TELTATRO.FilesContext.Blick;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// A modal Dialog Box, closed by its Close button or the Escape key.
/// </summary>
public class FilesDialog: ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>The Dialog Box's Title.</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter, EditorRequired] public EventCallback OnClose { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? Footer { get; set; }
    [Parameter] public bool IsWide { get; set; }

    /// <summary>True when the Dialog Box just reports something, such as an error.</summary>
    [Parameter] public bool IsAlert { get; set; }

    private readonly string _id = $"b3files-dialog-{Guid.NewGuid():N}";
    /// <summary>
    /// Captured during rendering, so it refers to the element only after the first render; this is
    /// why the script calls happen in OnAfterRenderAsync.
    /// </summary>
    private ElementReference _card;
    private FilesScript? _script;

    private string TitleID => $"{_id}-title";
    private string BodyID => $"{_id}-body";
    /// <summary>
    /// Only an alert points aria-describedby at the body, so its message is read along with the
    /// title; a null value leaves the attribute out.
    /// </summary>
    private string? DescribedBy => IsAlert ? BodyID : null;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The dialog is opened once; later renders do not reopen it.
        if (!firstRender) return;
        _script = new FilesScript(JS);
        await _script.Invoke("openDialog", _card);
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // Keys pressed inside the card bubble up to this handler, so Escape in any field closes
        // the dialog; other keys pass through.
        if (e.Key == "Escape") await Close();
    }

    private Task Close() => OnClose.InvokeAsync();

    public async ValueTask DisposeAsync()
    {
        // A dialog disposed before its first render completed was never opened, so there is
        // nothing to close.
        if (_script is null) return;
        // closeDialog runs before the script is released because it needs the script to run.
        await _script.Invoke("closeDialog", _card);
        await _script.DisposeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "b3files b3files-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "b3files-dialog" + (IsWide ? " is-wide" : ""));
        builder.AddAttribute(4, "role", IsAlert ? "alertdialog" : "dialog");
        builder.AddAttribute(5, "aria-modal", "true");
        builder.AddAttribute(6, "aria-labelledby", TitleID);
        builder.AddAttribute(7, "aria-describedby", DescribedBy);
        // tabindex -1 lets script focus the card without adding it to the Tab order.
        builder.AddAttribute(8, "tabindex", "-1");
        builder.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddElementReferenceCapture(10, reference => _card = reference);
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "b3files-dialog-head");
        builder.OpenElement(13, "h2");
        builder.AddAttribute(14, "id", TitleID);
        builder.AddAttribute(15, "class", "b3files-dialog-title");
        builder.AddContent(16, Title);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n            ");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "b3files-icon-button");
        builder.AddAttribute(21, "aria-label", "Close");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(23, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n        ");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "b3files-dialog-body");
        builder.AddAttribute(27, "id", BodyID);
        builder.AddContent(28, ChildContent);
        builder.CloseElement();
        // The footer wrapper is left out entirely when no Footer is given.
        if (Footer != null)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "b3files-dialog-foot");
            builder.AddContent(31, Footer);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
