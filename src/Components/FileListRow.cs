using System.Threading.Tasks;
using TELTATRO.FilesContext.Core;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Policies;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// One table row showing a file entry: its name, kind, size, date and menu.
/// </summary>
public class FileListRow : ComponentBase
{
    /// <summary>
    /// The entry this row shows.
    /// </summary>
    [Parameter, EditorRequired]
    public FileEntry Entry { get; set; } = null!;

    /// <summary>
    /// Whether this entry is currently chosen. Selection itself is the page's
    /// own state; this row only shows it.
    /// </summary>
    [Parameter]
    public bool IsSelected { get; set; }

    /// <summary>
    /// Whether a leading checkbox column is shown at all.
    /// </summary>
    [Parameter]
    public bool ShowCheckbox { get; set; }

    /// <summary>
    /// The value of the row's <c>data-drag-item</c> attribute.
    /// </summary>
    [Parameter]
    public string? DragItemID { get; set; }

    /// <summary>
    /// Why this row cannot be chosen, or <see langword="null"/> when it can.
    /// <see cref="OnClick"/> still runs in both cases: whether to do anything
    /// with the click remains the owning page's choice.
    /// </summary>
    [Parameter]
    public string? DisabledReason { get; set; }

    /// <summary>
    /// An extra line under the name; <see langword="null"/> shows nothing.
    /// </summary>
    [Parameter]
    public RenderFragment<FileEntry>? Badge { get; set; }

    /// <summary>
    /// This row's actions - whatever buttons or links the page wants.
    /// </summary>
    [Parameter]
    public RenderFragment? Menu { get; set; }

    /// <summary>
    /// Raised when the entry itself is clicked. The event's modifier flags are
    /// the page's to read.
    /// </summary>
    [Parameter]
    public EventCallback<MouseEventArgs> OnClick { get; set; }

    /// <summary>
    /// Raised when the row's checkbox is toggled.
    /// </summary>
    [Parameter]
    public EventCallback OnToggle { get; set; }

    /// <summary>
    /// Raised when opening the entry is asked for - its button's double-click,
    /// or Enter pressed while that button has focus.
    /// </summary>
    [Parameter]
    public EventCallback OnOpen { get; set; }

    /// <summary>
    /// Raised when the browser's context menu is asked for on this row, with
    /// the browser's own menu prevented. Only a row with a <see cref="Menu"/>
    /// hands this over.
    /// </summary>
    [Parameter]
    public EventCallback OnContextMenu { get; set; }

    private bool HasMenu => Menu is not null;

    private string RowClass => "b3files-row" + (IsSelected ? " is-selected" : "") + (DisabledReason is not null ? " is-unpickable" : "");
    /// <summary>
    /// A default EventCallback does nothing when invoked, so a row without a menu ignores the
    /// event.
    /// </summary>
    private EventCallback ContextMenu => HasMenu ? OnContextMenu : default;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "class", RowClass);
        builder.AddAttribute(2, "data-path", Entry.RelativePath);
        builder.AddAttribute(3, "data-drag-item", DragItemID);
        builder.AddAttribute(4, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, ContextMenu));
        // Prevented only when there is a menu, so rows without one keep the browser's own context
        // menu.
        builder.AddEventPreventDefaultAttribute(5, "oncontextmenu", HasMenu);

        if (ShowCheckbox)
        {
            builder.OpenElement(6, "td");
            builder.AddAttribute(7, "class", "b3files-cell-check");
            builder.OpenElement(8, "input");
            builder.AddAttribute(9, "type", "checkbox");
            builder.AddAttribute(10, "aria-label", "Select " + Entry.Name);
            builder.AddAttribute(11, "checked", IsSelected);
            // Only the checkbox is truly disabled; the name button stays clickable and merely
            // carries aria-disabled.
            builder.AddAttribute(12, "disabled", DisabledReason is not null);
            builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnToggle));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(14, "td");
        builder.AddAttribute(15, "class", "b3files-cell-name");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "b3files-row-button");
        builder.AddAttribute(19, "aria-pressed", IsSelected ? "true" : "false");
        // A null value leaves the attribute out altogether rather than rendering it as false.
        builder.AddAttribute(20, "aria-disabled", DisabledReason is null ? null : "true");
        // The reason doubles as the button's tooltip while the entry cannot be picked.
        builder.AddAttribute(21, "title", DisabledReason);
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        // A double-click still delivers two clicks first, so OnClick runs twice before OnOpen.
        builder.AddAttribute(23, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpen));
        builder.AddAttribute(24, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyDown));
        builder.OpenComponent<FileThumb>(25);
        builder.AddComponentParameter(26, "Entry", Entry);
        builder.CloseComponent();
        builder.AddMarkupContent(27, " ");
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "b3files-row-name");
        // The name's own tooltip is dropped while a reason is set, since the inner span's title
        // would otherwise hide the reason on hover.
        builder.AddAttribute(30, "title", DisabledReason is null ? Entry.Name : null);
        builder.AddContent(31, Entry.Name);
        builder.CloseElement();
        builder.CloseElement();

        if (DisabledReason is not null)
        {
            // Gives screen readers the reason as text inside the cell, not only as a tooltip.
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "b3files-visually-hidden");
            builder.AddContent(34, DisabledReason);
            builder.CloseElement();
        }
        if (Badge is not null)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "b3files-row-badge");
            // The fragment is built anew from Entry on every render.
            builder.AddContent(37, Badge(Entry));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(38, " ");

        builder.OpenElement(39, "td");
        builder.AddAttribute(40, "class", "b3files-cell-kind");
        builder.AddContent(41, FileKindText.Of(Entry.Kind));
        builder.CloseElement();
        builder.AddMarkupContent(42, " ");

        builder.OpenElement(43, "td");
        builder.AddAttribute(44, "class", "b3files-cell-size");
        builder.AddContent(45, FileSizeText.Of(Entry.SizeBytes));
        builder.CloseElement();
        builder.AddMarkupContent(46, " ");

        builder.OpenElement(47, "td");
        builder.AddAttribute(48, "class", "b3files-cell-date");
        builder.AddContent(49, FileDateText.Of(Entry.DateModified));
        builder.CloseElement();
        builder.AddMarkupContent(50, " ");

        builder.OpenElement(51, "td");
        builder.AddAttribute(52, "class", "b3files-cell-menu");
        builder.AddContent(53, Menu);
        builder.CloseElement();

        builder.CloseElement();
    }

    // Enter acts on the focused entry, once per key press
    private Task KeyDown(KeyboardEventArgs e) => e.Key == "Enter" && !e.Repeat ? OnOpen.InvokeAsync() : Task.CompletedTask;
}
