using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TELTATRO.FilesContext.Core;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// A dialog for choosing one or several files from a folder tree.
/// </summary>
public class FilePicker : ComponentBase
{
    /// <summary>
    /// The folder shown when this opens - it can be walked afterwards.
    /// </summary>
    [Parameter]
    public string Folder { get; set; } = "";

    /// <summary>
    /// The top folder the listing is given in place of <see cref="Folder"/>,
    /// when set; <see cref="Folder"/> still decides the folder shown first.
    /// </summary>
    [Parameter]
    public string? RootFolder { get; set; }

    /// <summary>
    /// Says why an entry cannot be picked, or <see langword="null"/> when it
    /// can; such entries still show in their folder's listing.
    /// </summary>
    [Parameter]
    public Func<FileEntry, string?>? Unpickable { get; set; }

    /// <summary>
    /// The label of the listing's root.
    /// </summary>
    [Parameter]
    public string? RootLabel { get; set; }

    /// <summary>
    /// Several entries at once rather than one.
    /// </summary>
    [Parameter]
    public bool MultiSelect { get; set; }

    /// <summary>
    /// Which kinds of entries the listing shows.
    /// </summary>
    [Parameter]
    public FileKindFilter KindFilter { get; set; }

    /// <summary>
    /// Which entries the listing shows.
    /// </summary>
    [Parameter]
    public Func<FileEntry, bool>? Filter { get; set; }

    /// <summary>
    /// How the listing is laid out.
    /// </summary>
    [Parameter]
    public FileBinView View { get; set; }

    /// <summary>
    /// Confirmation button's text instead of
    /// <c>Choose N files</c>/<c>Choose this file</c>.
    /// </summary>
    [Parameter]
    public string? ConfirmText { get; set; }

    /// <summary>
    /// Confirmation button's text computed from the chosen entries. Takes
    /// precedence over <see cref="ConfirmText"/> when it gives a text.
    /// </summary>
    [Parameter]
    public Func<IReadOnlyList<FileEntry>, string>? ConfirmTextFor { get; set; }

    /// <summary>
    /// Content above the listing, given the folder currently shown.
    /// </summary>
    [Parameter]
    public RenderFragment<string>? HeaderContent { get; set; }

    /// <summary>
    /// Heading's text in the title bar.
    /// </summary>
    [Parameter]
    public string Title { get; set; } = "Choose files";

    /// <summary>
    /// Raised with whatever was chosen.
    /// </summary>
    [Parameter]
    public EventCallback<IReadOnlyList<FileEntry>> OnPicked { get; set; }

    /// <summary>
    /// Raised when the dialog is closed without choosing.
    /// </summary>
    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Precedence is ConfirmTextFor, then ConfirmText, then the built-in words; with MultiSelect
    /// and 3 entries picked this reads "Choose 3 files".
    /// </summary>
    private string ConfirmLabel => ConfirmTextFor?.Invoke(_picked) ?? ConfirmText ?? (MultiSelect
        ? _picked.Count switch { 0 => "Choose", 1 => "Choose 1 file", _ => $"Choose {_picked.Count} files" }
        : "Choose this file");

    /// <summary>
    /// Replaced wholesale by each list FileBin reports; this component never edits it.
    /// </summary>
    private IReadOnlyList<FileEntry> _picked = [];
    private string _currentFolder = "";
    /// <summary>
    /// Starts null, so the first OnParametersSet always sets _currentFolder.
    /// </summary>
    private string? _lastFolderParameter;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FilesDialog>(0);
        builder.AddComponentParameter(1, "Title", Title);
        builder.AddComponentParameter(2, "IsWide", true);
        // Closing the dialog itself goes through Cancel, just like the Cancel button.
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, Cancel));
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)RenderBody);
        builder.AddComponentParameter(5, "Footer", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "b3files-picker");
        if (HeaderContent is not null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "b3files-picker-header");
            builder.AddContent(4, HeaderContent(_currentFolder));
            builder.CloseElement();
        }
        builder.OpenComponent<FileBin>(5);
        // Folder only picks the first folder shown when RootFolder is set.
        builder.AddComponentParameter(6, "Folder", RootFolder ?? Folder);
        builder.AddComponentParameter(7, "CurrentFolder", _currentFolder);
        // Navigation inside FileBin is stored and passed back, so a re-render does not return the
        // listing to the starting folder.
        builder.AddComponentParameter(8, "CurrentFolderChanged", EventCallback.Factory.Create<string>(this, FolderShown));
        builder.AddComponentParameter(9, "Unpickable", Unpickable);
        builder.AddComponentParameter(10, "RootLabel", RootLabel);
        builder.AddComponentParameter(11, "Label", Title);
        builder.AddComponentParameter(12, "PickMode", true);
        builder.AddComponentParameter(13, "MultiSelect", MultiSelect);
        builder.AddComponentParameter(14, "KindFilter", KindFilter);
        builder.AddComponentParameter(15, "Filter", Filter);
        builder.AddComponentParameter(16, "View", View);
        builder.AddComponentParameter(17, "SelectedEntriesChanged", EventCallback.Factory.Create<IReadOnlyList<FileEntry>>(this, SelectionChanged));
        builder.AddComponentParameter(18, "EmptyText", "Pick another folder on the left, or close this and add files first.");
        builder.AddComponentParameter(19, "ShowFileCounts", true);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "b3files-button");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(4, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(5, " ");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "b3files-button is-primary");
        // Confirm repeats this check, so OnPicked is never raised with an empty list.
        builder.AddAttribute(9, "disabled", _picked.Count == 0);
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        builder.AddContent(11, ConfirmLabel);
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // A parent re-render passes the same Folder again; only a changed value resets the folder
        // shown, so browsing inside the dialog survives it.
        if (_lastFolderParameter == Folder)
            return;

        _lastFolderParameter = Folder;
        // The raw value is kept for comparison, while the normalized form is what FileBin is
        // given.
        _currentFolder = RelativePath.Normalize(Folder);
    }

    private void FolderShown(string folder) => _currentFolder = folder;
    private void SelectionChanged(IReadOnlyList<FileEntry> entries) => _picked = entries;
    private Task Confirm() => _picked.Count == 0 ? Task.CompletedTask : OnPicked.InvokeAsync(_picked);
    private Task Cancel() => OnCancel.InvokeAsync();
}
