using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// A panel saying why there is nothing to show, with optional details and actions.
/// </summary>
public class FileEmptyState : ComponentBase
{
    /// <summary>
    /// The heading - what is the matter: <c>This folder has nothing in it yet.</c>,
    /// <c>Nothing matches.</c>.
    /// </summary>
    [Parameter, EditorRequired]
    public string Title { get; set; } = "";

    /// <summary>
    /// One more line saying what happens next, or why.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// What to do about it: whatever buttons there are to do it with.
    /// </summary>
    [Parameter]
    public RenderFragment? Actions { get; set; }

    /// <summary>
    /// Shows the panel as a warning rather than just nothing here yet.
    /// </summary>
    [Parameter]
    public bool IsWarning { get; set; }

    /// <summary>
    /// The optional sections render only when given, so no empty wrappers appear.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "b3files-empty" + (IsWarning ? " is-warning" : ""));
        // The whole panel is a status region, so a changed title is announced without moving
        // focus.
        builder.AddAttribute(2, "role", "status");

        builder.OpenElement(3, "p");
        builder.AddAttribute(4, "class", "b3files-empty-title");
        builder.AddContent(5, Title);
        builder.CloseElement();

        if (ChildContent is not null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "b3files-empty-body");
            builder.AddContent(8, ChildContent);
            builder.CloseElement();
        }
        if (Actions is not null)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "b3files-empty-actions");
            builder.AddContent(11, Actions);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
