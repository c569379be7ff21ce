/*
 * Draws one file as a grid tile: a list item that holds a button with the thumbnail, name and
 * size, a visually hidden details text, and an optional checkbox, badge and menu. The tile keeps
 * no selection state of its own. It reports clicks, double-clicks, Enter and checkbox changes
 * through callbacks, and IsSelected and DisabledReason, both set by the parent, change only the
 * markup and labels.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Policies;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// One File, as a Tile in the grid.
/// </summary>
public class FileTile: ComponentBase
{
    /// <summary>
    /// One id per instance, so each tile's details span has its own id for aria-describedby.
    /// </summary>
    private readonly string _id = $"b3files-tile-{Guid.NewGuid():N}";
    [Parameter, EditorRequired] public FileEntry Entry { get; set; } = null!;
    [Parameter] public bool IsSelected { get; set; }
    [Parameter] public bool ShowCheckbox { get; set; }

    /// <summary>Marks the Tile for the dragging script to grab when the Pane runs its drag gesture.</summary>
    [Parameter] public string? DragItemID { get; set; }

    [Parameter] public string? DisabledReason { get; set; }
    [Parameter] public RenderFragment<FileEntry>? Badge { get; set; }
    [Parameter] public RenderFragment? Menu { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    [Parameter] public EventCallback OnToggle { get; set; }
    [Parameter] public EventCallback OnOpen { get; set; }
    [Parameter] public EventCallback OnContextMenu { get; set; }

    private bool HasMenu => Menu is not null;
    /// <summary>
    /// Example: a selected tile that has a DisabledReason gets "b3files-tile-wrap is-selected
    /// is-unpickable".
    /// </summary>
    private string WrapClass =>
        "b3files-tile-wrap" + (IsSelected ? " is-selected" : "")
        + (DisabledReason is not null ? " is-unpickable" : "");

    private string DetailsID => $"{_id}-details";
    /// <summary>
    /// Read by screen readers through aria-describedby: the kind, size and change date joined with
    /// commas, followed by the reason when the tile is disabled.
    /// </summary>
    private string DetailsText =>
        $"{FileKindText.Of(Entry.Kind)}, {FileSizeText.Of(Entry.SizeBytes)}, changed {FileDateText.Of(Entry.DateModified)}"
        + (DisabledReason is null ? "" : $". {DisabledReason}");

    /// <summary>
    /// Without a Menu the callback is default, so a right-click invokes nothing, and because
    /// prevent-default is off the browser's own menu opens.
    /// </summary>
    private EventCallback ContextMenu => HasMenu ? OnContextMenu : default;

    /// <summary>
    /// Only a fresh Enter opens the file; repeats from a held-down key are ignored.
    /// </summary>
    private Task KeyDown(KeyboardEventArgs e) =>
        e.Key == "Enter" && !e.Repeat ? OnOpen.InvokeAsync() : Task.CompletedTask;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", WrapClass);
        builder.AddAttribute(2, "data-path", Entry.RelativePath);
        builder.AddAttribute(3, "data-drag-item", DragItemID);
        builder.AddAttribute(4, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, ContextMenu));
        builder.AddEventPreventDefaultAttribute(5, "oncontextmenu", HasMenu);
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "b3files-tile");
        builder.AddAttribute(9, "aria-pressed", IsSelected ? "true" : "false");
        // A null value leaves the attribute out, so an enabled tile carries no aria-disabled.
        builder.AddAttribute(10, "aria-disabled", DisabledReason is null ? null : "true");
        // The disabled reason becomes the button's tooltip; the name span drops its own title in
        // that case, so the reason is what shows.
        builder.AddAttribute(11, "title", DisabledReason);
        builder.AddAttribute(12, "aria-label", Entry.Name);
        builder.AddAttribute(13, "aria-describedby", DetailsID);
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        builder.AddAttribute(15, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpen));
        builder.AddAttribute(16, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyDown));
        builder.OpenComponent<FileThumb>(17);
        builder.AddComponentParameter(18, "Entry", Entry);
        builder.CloseComponent();
        builder.AddMarkupContent(19, "\n        ");
        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "b3files-tile-name");
        builder.AddAttribute(22, "title", DisabledReason is null ? Entry.Name : null);
        builder.AddContent(23, Entry.Name);
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n        ");
        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "b3files-tile-meta");
        builder.AddAttribute(27, "aria-hidden", "true");
        builder.AddContent(28, FileSizeText.Of(Entry.SizeBytes));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n    ");
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "id", DetailsID);
        builder.AddAttribute(32, "class", "b3files-visually-hidden");
        builder.AddContent(33, DetailsText);
        builder.CloseElement();
        if (ShowCheckbox)
        {
            builder.OpenElement(34, "input");
            builder.AddAttribute(35, "type", "checkbox");
            builder.AddAttribute(36, "class", "b3files-tile-check");
            builder.AddAttribute(37, "aria-label", $"Select {Entry.Name}");
            builder.AddAttribute(38, "checked", IsSelected);
            // The checkbox cannot be ticked on a disabled tile, but a click on the button still
            // reaches OnClick, and the parent decides what that click does.
            builder.AddAttribute(39, "disabled", DisabledReason is not null);
            builder.AddAttribute(40, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnToggle));
            builder.CloseElement();
        }
        if (Badge is not null)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "b3files-tile-badge");
            builder.AddContent(43, Badge(Entry));
            builder.CloseElement();
        }
        // The menu is the last child of the list item, outside the button, so its controls are not
        // nested inside the button.
        builder.AddContent(44, Menu);
        builder.CloseElement();
    }
}
