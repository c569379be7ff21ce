using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Policies;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// One transfer under way: what it is, how far it has got and how many bytes that is.
/// </summary>
public class TransferProgress : ComponentBase
{
    [Parameter, EditorRequired] public FileTransferProgress Progress { get; set; } = null!;
    [Parameter] public string? Label { get; set; }

    private string BytesText => FileSizeText.Of(Progress.BytesDone)
        + (Progress.TotalBytes is { } total ? " of " + FileSizeText.Of(total) : "");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "b3files-transfer");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "b3files-transfer-label");
        builder.AddContent(4, Label);
        builder.CloseElement();
        builder.OpenElement(5, "progress");
        builder.AddAttribute(6, "aria-label", Label);
        builder.AddAttribute(7, "max", "1");
        // Without a value the bar is indeterminate, which is right while the total is unknown.
        if (Progress.Fraction is { } fraction)
            builder.AddAttribute(8, "value", fraction.ToString(System.Globalization.CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "b3files-transfer-bytes");
        builder.AddContent(11, BytesText);
        builder.CloseElement();
        builder.CloseElement();
    }
}
