using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// The folders of a bin, opened from its root down to the selected folder. Only that path is read,
/// so a deep store costs one listing per level shown, and the tree never goes above its root.
/// </summary>
public class FolderTree : ComponentBase
{
    [Inject] private IFileQueries Queries { get; set; } = null!;

    [Parameter] public string RootFolder { get; set; } = "";

    /// <summary>The root's name in the tree; else the folder's own name, and "All files" for the store's root.</summary>
    [Parameter] public string? RootLabel { get; set; }

    [Parameter] public string Selected { get; set; } = "";
    [Parameter] public EventCallback<string> SelectedChanged { get; set; }

    /// <summary>Files under each folder, by path. Given, every folder shows its count, 0 when absent.</summary>
    [Parameter] public IReadOnlyDictionary<string, int>? FileCounts { get; set; }

    /// <summary>The subfolder names of each folder read so far, by path.</summary>
    private readonly Dictionary<string, IReadOnlyList<string>> _subFolders = new(StringComparer.OrdinalIgnoreCase);
    private string? _loadedRoot;

    private string Root => RelativePath.Normalize(RootFolder);

    /// <summary>The root, then each folder down to the selected one; the root alone when the selection is outside it.</summary>
    private IEnumerable<string> OpenFolders
    {
        get
        {
            var root = Root;
            var selected = RelativePath.Normalize(Selected);
            yield return root;
            if (!RelativePath.IsUnder(selected, root)) yield break;
            foreach (var segment in RelativePath.Segments(selected).Skip(RelativePath.Segments(root).Length))
            {
                root = root.Length == 0 ? segment : root + "/" + segment;
                yield return root;
            }
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        if (!string.Equals(_loadedRoot, Root, StringComparison.OrdinalIgnoreCase))
        {
            _loadedRoot = Root;
            _subFolders.Clear();
        }
        await LoadOpenFolders();
    }

    /// <summary>Reads the folders again, for a bin that has reloaded its files.</summary>
    public async Task Reload()
    {
        _subFolders.Clear();
        await LoadOpenFolders();
        StateHasChanged();
    }

    private async Task LoadOpenFolders()
    {
        foreach (var folder in OpenFolders.Where(folder => !_subFolders.ContainsKey(folder)).ToList())
        {
            // A folder that cannot be read shows no subfolders; the bin beside it says what went wrong.
            try { _subFolders[folder] = (await Queries.List(folder)).SubFolders.Order(NaturalNameOrder.Instance).ToList(); }
            catch (Exception) { _subFolders[folder] = []; }
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var root = Root;
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "b3files-tree");
        builder.AddAttribute(2, "aria-label", "Folders");
        builder.OpenElement(3, "ul");
        RenderFolder(builder, root, RootLabel ?? (root.Length == 0 ? "All files" : RelativePath.Name(root)),
            RelativePath.Normalize(Selected));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>One folder, and below it its subfolders when it lies on the open path.</summary>
    private void RenderFolder(RenderTreeBuilder builder, string path, string label, string selected)
    {
        builder.OpenElement(10, "li");
        builder.SetKey(path);
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "b3files-tree-item");
        builder.AddAttribute(14, "aria-current", path.Equals(selected, StringComparison.OrdinalIgnoreCase) ? "true" : null);
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectedChanged.InvokeAsync(path)));
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "b3files-tree-name");
        builder.AddContent(18, label);
        builder.CloseElement();
        if (FileCounts is not null)
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "b3files-tree-count");
            builder.AddContent(21, FileCounts.GetValueOrDefault(path));
            builder.CloseElement();
        }
        builder.CloseElement();
        if (_subFolders.TryGetValue(path, out var subFolders) && subFolders.Count > 0)
        {
            builder.OpenElement(22, "ul");
            foreach (var name in subFolders)
                RenderFolder(builder, path.Length == 0 ? name : path + "/" + name, name, selected);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
