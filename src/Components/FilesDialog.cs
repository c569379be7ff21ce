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

    /// <summary>
    /// Each instance gets its own id, so the title and body ids stay unique when several dialogs
    /// are in the page.
    /// </summary>
    private readonly string _id = $"b3files-dialog-{Guid.NewGuid():N}";
    private ElementReference _card;
    private FilesScript? _script;

    private string TitleID => $"{_id}-title";
    private string BodyID => $"{_id}-body";
    /// <summary>
    /// Only an alert points its description at the body. A null value leaves the attribute off.
    /// </summary>
    private string? DescribedBy => IsAlert ? BodyID : null;

    /// <summary>
    /// _card is filled in only after the first render, so the dialog can be opened in the browser
    /// no earlier than this.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        _script = new FilesScript(JS);
        await _script.Invoke("openDialog", _card);
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // The handler sits on the card, so Escape closes the dialog only while focus is inside it.
        // tabindex -1 lets the card itself hold focus without joining the Tab order.
        if (e.Key == "Escape") await Close();
    }

    /// <summary>
    /// The dialog never hides itself. The parent must remove it in OnClose.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();

    public async ValueTask DisposeAsync()
    {
        // If the dialog never rendered, there is nothing to close in the browser.
        if (_script is null) return;
        // Close in the browser before the script is released, since the call needs it.
        await _script.Invoke("closeDialog", _card);
        await _script.DisposeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "b3files b3files-backdrop");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "b3files-dialog" + (IsWide ? " is-wide" : ""));
        __builder.AddAttribute(4, "role", IsAlert ? "alertdialog" : "dialog");
        __builder.AddAttribute(5, "aria-modal", "true");
        __builder.AddAttribute(6, "aria-labelledby", TitleID);
        __builder.AddAttribute(7, "aria-describedby", DescribedBy);
        __builder.AddAttribute(8, "tabindex", "-1");
        __builder.AddAttribute(9, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        __builder.AddElementReferenceCapture(10, (ElementReference __value) => _card = __value);
        __builder.OpenElement(11, "div");
        __builder.AddAttribute(12, "class", "b3files-dialog-head");
        __builder.OpenElement(13, "h2");
        __builder.AddAttribute(14, "id", TitleID);
        __builder.AddAttribute(15, "class", "b3files-dialog-title");
        __builder.AddContent(16, Title);
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n            ");
        __builder.OpenElement(18, "button");
        __builder.AddAttribute(19, "type", "button");
        __builder.AddAttribute(20, "class", "b3files-icon-button");
        __builder.AddAttribute(21, "aria-label", "Close");
        __builder.AddAttribute(22, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        __builder.AddContent(23, "×");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\n        ");
        __builder.OpenElement(25, "div");
        __builder.AddAttribute(26, "class", "b3files-dialog-body");
        __builder.AddAttribute(27, "id", BodyID);
        __builder.AddContent(28, ChildContent);
        __builder.CloseElement();
        if (Footer != null)
        {
            __builder.OpenElement(29, "div");
            __builder.AddAttribute(30, "class", "b3files-dialog-foot");
            __builder.AddContent(31, Footer);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
