/*
 * Renders the files page: a title, then either a warning when the route folder is not a plain
 * relative path, or a browser made of breadcrumbs, a FileBin and a preview pane. The unescaped
 * route Folder is the bin's root. The bin reports the folder it moves into, and the crumbs follow
 * that folder while it stays under the root. Selection changes come back through SelectionChanged,
 * which picks the entry the preview pane shows. A real route change resets the navigated folder to
 * the root.
 */
using Microsoft.AspNetCore.Components.Rendering;
using TELTATRO.FilesContext.Blick.Components;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
namespace TELTATRO.FilesContext.Blick.Pages;

[Route("/files")]
[Route("/files/{*Folder}")]
public class FilesPage : ComponentBase {
    /// <summary>
    /// Handed back to the bin on every render so its selection survives re-rendering; the bin
    /// updates it through SelectedPathsChanged.
    /// </summary>
    private IReadOnlySet<string>? _selectedPaths;

    /// <summary>
    /// The file the preview pane shows; null until something is selected.
    /// </summary>
    private FileEntry? _previewed;

    [Parameter] public string? Folder { get; set; }

    /// <summary>
    /// Unescapes the catch-all route value; with no folder in the route this is empty, meaning the
    /// whole store.
    /// </summary>
    private string BinFolder => Uri.UnescapeDataString(Folder ?? "");

    /// <summary>
    /// Folder the bin has navigated into, or null for the route root; _lastFolderParameter
    /// remembers the route value last seen so OnParametersSet can spot a real change.
    /// </summary>
    private string? _currentFolder;
    private string? _lastFolderParameter;

    /// <summary>
    /// Sequence numbers are literal per call site so the renderer can match frames between renders;
    /// keep each one unique and unchanged when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        RenderFragment pageTitle = title => title.AddContent(2, "Files");

        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", pageTitle);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "b3files b3files-page");
        builder.AddMarkupContent(6, "<h1 class=\"b3files-page-title\">Files</h1>");
        // The check runs on the unescaped value, the same string the bin receives as Folder, so an
        // invalid folder never reaches the bin.
        if (!FileKeys.IsPlainRelativePath(BinFolder))
            BuildInvalidFolder(builder);
        else
            BuildBrowser(builder);
        builder.CloseElement();
    }

    private static void BuildInvalidFolder(RenderTreeBuilder builder) {
        RenderFragment message = content =>
            content.AddContent(11, "A folder address must stay inside the file store.");
        RenderFragment actions = content =>
            content.AddMarkupContent(13, "<a class=\"b3files-button\" href=\"files\">Show all files</a>");

        builder.OpenComponent<FileEmptyState>(7);
        builder.AddComponentParameter(8, "Title", "That folder address is not valid");
        builder.AddComponentParameter(9, "IsWarning", true);
        builder.AddAttribute(10, "ChildContent", message);
        builder.AddAttribute(12, "Actions", actions);
        builder.CloseComponent();
    }

    private void BuildBrowser(RenderTreeBuilder builder) {
        builder.OpenElement(14, "nav");
        builder.AddAttribute(15, "class", "b3files-crumbs");
        builder.AddAttribute(16, "aria-label", "Folder path");
        builder.OpenElement(17, "ol");
        // The last crumb is plain text marked aria-current; earlier ones are links.
        foreach (var crumb in Crumbs) {
            builder.OpenElement(18, "li");
            if (crumb.IsCurrent) {
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "aria-current", "page");
                builder.AddContent(21, crumb.Label);
                builder.CloseElement();
            } else {
                builder.OpenElement(22, "a");
                builder.AddAttribute(23, "href", crumb.Address);
                builder.AddContent(24, crumb.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n        ");

        RenderFragment missingRootActions = content =>
            content.AddMarkupContent(41, "<a class=\"b3files-link-button\" href=\"files\">Show all files</a>");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "b3files-page-panes");

        builder.OpenComponent<FileBin>(28);
        builder.AddComponentParameter(29, "Folder", BinFolder);
        builder.AddComponentParameter(30, "RootMustExist", true);
        builder.AddComponentParameter(31, "MultiSelect", true);
        builder.AddComponentParameter(32, "AllowUpload", true);
        builder.AddComponentParameter(33, "AllowDelete", true);
        builder.AddComponentParameter(34, "AllowDownload", true);
        builder.AddComponentParameter(35, "SelectedEntriesChanged",
            EventCallback.Factory.Create<IReadOnlyList<FileEntry>>(this, SelectionChanged));
        builder.AddComponentParameter(36, "CurrentFolder", _currentFolder);
        // A callback created with this as receiver re-renders the page after it runs, so the
        // crumbs pick up the new folder right away.
        builder.AddComponentParameter(37, "CurrentFolderChanged",
            EventCallback.Factory.Create<string>(this, folder => _currentFolder = folder));
        builder.AddComponentParameter(38, "SelectedPaths", _selectedPaths);
        builder.AddComponentParameter(39, "SelectedPathsChanged",
            EventCallback.Factory.Create<IReadOnlySet<string>>(this, paths => _selectedPaths = paths));
        builder.AddAttribute(40, "MissingRootActions", missingRootActions);
        builder.CloseComponent();
        builder.AddMarkupContent(42, "\n            ");

        builder.OpenComponent<FilePreviewPane>(43);
        builder.AddComponentParameter(44, "Entry", _previewed);
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnParametersSet() {
        // Clear the local folder only when the route really changes.
        if (string.Equals(_lastFolderParameter, Folder, StringComparison.Ordinal))
            return;

        // Parameters are set again on every parent render; resetting only here keeps the user in
        // the folder they navigated to until the route itself changes.
        _lastFolderParameter = Folder;
        _currentFolder = null;
    }

    private sealed record Crumb(string Label, string Address, bool IsCurrent);

    /// <summary>
    /// The path from the whole store down to the folder shown. A folder outside the page's root
    /// falls back to the root's path.
    /// </summary>
    private IReadOnlyList<Crumb> Crumbs {
        // Example: BinFolder "a" and _currentFolder "a/b" give crumbs All files at "files", a at
        // "files/a" and b at "files/a/b", with b current; a current folder not under "a" shows
        // only the root's crumbs.
        get {
            var root = RelativePath.Normalize(BinFolder);
            var current = _currentFolder is null ? root : RelativePath.Normalize(_currentFolder);
            var shownFolder = RelativePath.IsUnder(current, root) ? current : root;
            var parts = RelativePath.Segments(shownFolder);

            var list = new List<Crumb> { new("All files", "files", parts.Length == 0) };
            for (var i = 1; i <= parts.Length; i++) {
                // Each segment is escaped on its own so the joining slashes stay literal; the
                // relative href resolves against the document's base address.
                var address = "files/" + string.Join('/', parts.Take(i).Select(Uri.EscapeDataString));
                list.Add(new Crumb(parts[i - 1], address, i == parts.Length));
            }
            return list;
        }
    }

    private void SelectionChanged(IReadOnlyList<FileEntry> entries) {
        // A fresh tick sits among the new selection. Otherwise pick a survivor, so taking a file out of
        // a several-file selection does not empty the pane.
        var added = entries.FirstOrDefault(entry => !_lastSelectedPaths.Contains(entry.RelativePath));
        // Paths differing only in case count as the same entry here.
        _lastSelectedPaths = entries.Select(entry => entry.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (added is not null) _previewed = added;
        else if (_previewed is null || !_lastSelectedPaths.Contains(_previewed.RelativePath))
            _previewed = entries.Count == 0 ? null : entries[^1];
    }

    /// <summary>
    /// Paths from the previous SelectionChanged call, kept apart from _selectedPaths, which the bin
    /// writes.
    /// </summary>
    private HashSet<string> _lastSelectedPaths = new(StringComparer.OrdinalIgnoreCase);
}
