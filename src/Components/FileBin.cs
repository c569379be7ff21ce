using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TELTATRO.Blicks.Contracts;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// A folder of files with its folder tree beside it. Picking a folder in the
/// tree shows what is in it. The folder named by <see cref="Folder"/> is the
/// top of the tree, and the tree cannot go above it.
///
/// The caller can hold the open folder on <see cref="CurrentFolder"/>, so
/// opening the bin again returns to the last folder picked.
/// </summary>
public class FileBin : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// At most about ten progress renders a second.
    /// </summary>
    private const int ProgressRenderIntervalMilliseconds = 100;
    /// <summary>
    /// An 80 KiB buffer for the temporary zip file.
    /// </summary>
    private const int ZipBufferBytes = 81_920;

    private const string ListFailedText =
        "The files could not be listed. Check the folder is available, then try again.";

    /// <summary>
    /// The id is unique to each instance, so the sort label, the sort select and the scroll target
    /// cannot clash with another bin on the same page.
    /// </summary>
    private readonly string _id =
        "b3files-bin-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Paths that differ only in case are treated as one file, the same as in the selection.
    /// </summary>
    private readonly Dictionary<string, FileEntry> _known =
        new(StringComparer.OrdinalIgnoreCase);

    private HashSet<string> _selection =
        new(StringComparer.OrdinalIgnoreCase);

    private IReadOnlySet<string> _lastSelectedPathsParameter;
    private IReadOnlyList<FileEntry> _files = Array.Empty<FileEntry>();

    /// <summary>Every file in the bin below the folder.</summary>
    private IReadOnlyList<FileEntry> _binFiles;

    /// <summary>How many of those files each folder holds, itself included.</summary>
    private IReadOnlyDictionary<string, int> _fileCounts;
    private FolderTree _tree;
    private FilesScript _script;
    private FileStoreState _state = FileStoreState.Ready;
    private FileKindFilter _kindFilter = FileKindFilter.All;
    private FileKindFilter? _lastKindFilterParameter;
    private Func<FileEntry, bool> _lastFilterParameter;
    private FileBinView _view = FileBinView.Tiles;
    private FileBinView? _lastViewParameter;
    private FileBinSort _sort = FileBinSort.Name;
    private string _loadedBin;
    private string _lastCurrentFolderParameter;
    /// <summary>
    /// Goes up on every load. Only the load holding the latest number may write its results.
    /// </summary>
    private int _loadNumber;
    private string _menuRequestPath;
    private int _menuRequestNumber;
    private string _folder = "";
    private bool _isLoading = true;
    private bool _isDeleting;
    private bool _isDisposed;

    /// <summary>
    /// The open folder has nothing in it and is not listed in its parent, so it
    /// was renamed, moved or deleted while the page sat open.
    /// </summary>
    private bool _isMissing;
    private bool _isFocusFallbackPending;
    private string _pendingScrollPath;
    private string _wantedScrollPath;

    /// <summary>Why the last load failed, in a safe sentence.</summary>
    private string _loadError;

    private string _callout;
    private IReadOnlyList<FileEntry> _pendingDelete;
    private FileTransferProgress _zipProgress;
    private DateTime _lastProgressRender;

    [Inject]
    private IJSRuntime JS
    {
        get;
        set;
    }

    [Inject]
    private IFileChangeSource Changes
    {
        get;
        set;
    }

    [Inject]
    private IFileCommands Commands
    {
        get;
        set;
    }

    [Inject]
    private IFileQueries Queries
    {
        get;
        set;
    }

    /// <summary>The top of the bin. Empty is the whole store.</summary>
    [Parameter]
    public string Folder { get; set; } = "";

    /// <summary>
    /// The folder that is open, as a relative path, kept by the caller and
    /// handed back through <see cref="CurrentFolderChanged"/>. Null, or a
    /// folder outside the bin, opens the top of the bin.
    /// </summary>
    [Parameter]
    public string CurrentFolder { get; set; }

    /// <summary>Fires when the user picks a folder in the tree.</summary>
    [Parameter]
    public EventCallback<string> CurrentFolderChanged
    {
        get;
        set;
    }

    /// <summary>The accessible name of the bin.</summary>
    [Parameter]
    public string Label { get; set; } = "Files";

    /// <summary>
    /// Names the root of the tree, which otherwise takes the folder's own name.
    /// Worth it when the folder is config or logs, whose own names say little.
    /// </summary>
    [Parameter]
    public string RootLabel
    {
        get;
        set;
    }

    /// <summary>Whether the tree of folders shows up by the files.</summary>
    [Parameter]
    public bool ShowTree { get; set; } = true;

    /// <summary>
    /// Whether the tree counts the files in every folder, itself included, by
    /// walking the bin once. On in picking, where knowing which folders have
    /// anything to choose from is the point.
    /// </summary>
    [Parameter]
    public bool ShowFileCounts
    {
        get;
        set;
    }

    /// <summary>Whether the files show as tiles or as a list.</summary>
    [Parameter]
    public FileBinView View
    {
        get;
        set;
    }

    /// <summary>Fires when the user switches between tiles and a list.</summary>
    [Parameter]
    public EventCallback<FileBinView> ViewChanged
    {
        get;
        set;
    }

    /// <summary>
    /// The kinds of file shown. All the files in the bin are kept: only what is
    /// shown depends on this.
    /// </summary>
    [Parameter]
    public FileKindFilter KindFilter
    {
        get;
        set;
    }

    /// <summary>Whether the chips for picking a kind show on the toolbar.</summary>
    [Parameter]
    public bool ShowKindFilter { get; set; } = true;

    /// <summary>Fires when the user picks a different kind.</summary>
    [Parameter]
    public EventCallback<FileKindFilter> KindFilterChanged
    {
        get;
        set;
    }

    /// <summary>
    /// An extra test a file has to pass to be shown, on top of the kind.
    /// Changing it is the caller's job, and the component recounts when the
    /// value handed in changes.
    /// </summary>
    [Parameter]
    public Func<FileEntry, bool> Filter
    {
        get;
        set;
    }

    /// <summary>
    /// Lets several files be selected at once, with a checkbox on each tile
    /// and row. Off in picking, where choosing a file means one file picked.
    /// </summary>
    [Parameter]
    public bool MultiSelect
    {
        get;
        set;
    }

    /// <summary>
    /// The selected files. Optional: without it the selection is kept inside
    /// the component.
    /// </summary>
    [Parameter]
    public IReadOnlySet<string> SelectedPaths
    {
        get;
        set;
    }

    /// <summary>Fires with the whole selection, whenever any of it changes.</summary>
    [Parameter]
    public EventCallback<IReadOnlySet<string>> SelectedPathsChanged
    {
        get;
        set;
    }

    /// <summary>
    /// Fires with the selection as whole entries, after every
    /// <see cref="SelectedPathsChanged"/>. A picker hands back an entry, not a
    /// path, so this saves it a lookup.
    /// </summary>
    [Parameter]
    public EventCallback<IReadOnlyList<FileEntry>> SelectedEntriesChanged
    {
        get;
        set;
    }

    /// <summary>Small content shown on a tile or a list row.</summary>
    [Parameter]
    public RenderFragment<FileEntry> TileBadge
    {
        get;
        set;
    }

    /// <summary>Controls the owner of the bin puts on the toolbar, before Upload.</summary>
    [Parameter]
    public RenderFragment ToolbarContent
    {
        get;
        set;
    }

    /// <summary>
    /// A stable string naming a file's item, handed to the drag and drop
    /// behaviour so a drag can be traced across boundaries. The owner decides
    /// the format, since it must match whatever the folder's other drop zones
    /// use. Leave unset where no anchor is wanted.
    /// </summary>
    [Parameter]
    public Func<FileEntry, string> DragItemID
    {
        get;
        set;
    }

    [Parameter]
    public bool AllowUpload
    {
        get;
        set;
    }

    /// <summary>The largest file accepted through the page.</summary>
    [Parameter]
    public long MaxUploadBytes { get; set; } = FileDropzone.DefaultMaxFileBytes;

    [Parameter]
    public bool AllowDelete
    {
        get;
        set;
    }

    /// <summary>Whether a file can be downloaded from its menu.</summary>
    [Parameter]
    public bool AllowDownload
    {
        get;
        set;
    }

    /// <summary>Words for an empty folder, in place of the default ones.</summary>
    [Parameter]
    public string EmptyText
    {
        get;
        set;
    }

    /// <summary>What to show instead of the default text, which the caller picks the words of.</summary>
    [Parameter]
    public RenderFragment<string> EmptyContent
    {
        get;
        set;
    }

    /// <summary>
    /// What to show instead of the default when the files in a folder all fail
    /// the filter, which the caller picks the words of.
    /// </summary>
    [Parameter]
    public RenderFragment<string> NoMatchesContent
    {
        get;
        set;
    }

    /// <summary>Actions shown when the top of the bin itself is missing.</summary>
    [Parameter]
    public RenderFragment MissingRootActions
    {
        get;
        set;
    }

    /// <summary>
    /// The bin's top is meant to be a folder that exists, so one that does not
    /// is reported rather than passed off as an empty one.
    /// </summary>
    [Parameter]
    public bool RootMustExist
    {
        get;
        set;
    }

    /// <summary>One trigger per file for whatever actions a caller adds. Empty is none.</summary>
    [Parameter]
    public IReadOnlyList<FileTileAction> TileActions { get; set; } = Array.Empty<FileTileAction>();

    /// <summary>
    /// Whether the bin is used to pick files: the menus are hidden and
    /// <see cref="Unpickable"/> applies.
    /// </summary>
    [Parameter]
    public bool PickMode
    {
        get;
        set;
    }

    /// <summary>
    /// The reason a file cannot be picked, or null for any other file. Shown on
    /// the tile or row, which then cannot be picked.
    /// </summary>
    [Parameter]
    public Func<FileEntry, string> Unpickable
    {
        get;
        set;
    }

    /// <summary>
    /// Fires when a file is opened, with the files in sight. Unset, opening a
    /// file does nothing.
    /// </summary>
    [Parameter]
    public EventCallback<FileOpenRequest> OnOpen
    {
        get;
        set;
    }

    private bool IsReady => _state == FileStoreState.Ready;

    /// <summary>Whether the open folder is below the top the bin started on.</summary>
    private bool IsBelowBin =>
        !_folder.Equals(RelativePath.Normalize(Folder), StringComparison.OrdinalIgnoreCase);

    /// <summary>What the root is named, for text that points back to it.</summary>
    private string RootName =>
        RootLabel ?? (RelativePath.Normalize(Folder).Length == 0 ? "all files" : RelativePath.Name(Folder));

    private string SortID =>
        _id + "-sort";

    /// <summary>The folder it is, named in words that read like prose.</summary>
    private string FolderName =>
        _folder.Equals(RelativePath.Normalize(Folder), StringComparison.OrdinalIgnoreCase) && RootLabel != null ? RootLabel :
        _folder.Length == 0 ? "all files" :
        RelativePath.Name(_folder);

    /// <summary>
    /// Whether the tiles and rows show their menus. Never while picking, and
    /// only when there is something to offer.
    /// </summary>
    private bool ShowMenus =>
        !PickMode && (TileActions.Count > 0 || AllowDownload || AllowDelete);

    /// <summary>How many selected files are not in the folder that is open.</summary>
    private int InOtherFolders =>
        _selection.Count(path => !RelativePath.Parent(path).Equals(_folder, StringComparison.OrdinalIgnoreCase));

    /// <summary>How many files are selected, and whether any of them are out of sight.</summary>
    private string SelectionSummary
    {
        get
        {
            var outOfSight = InOtherFolders == 0 ? "" : $" ({InOtherFolders} in other folders)";
            return $"{_selection.Count} selected{outOfSight}";
        }
    }

    private string EmptyFolderText =>
        EmptyText ?? (!AllowUpload ? "Files put in this folder show up here."
            : "Choose Upload files, or drop files on it, to add the first one.");

    private string NoMatchText =>
        _kindFilter == FileKindFilter.All ? "No files in this folder match." : FileKindFilterMatch.NoneHereText(_kindFilter);

    private string DeleteTitle =>
        _pendingDelete?.Count == 1
            ? "Delete " + _pendingDelete[0].Name + "?"
            : $"Delete {_pendingDelete?.Count} files?";

    /// <summary>
    /// The files that are on show: every one in the folder, cut down to the kind
    /// this bit of the page is about, then put in the order asked for.
    /// </summary>
    private IReadOnlyList<FileEntry> Visible =>
        Sorted(_files.Where(IsShown)).ToList();

    /// <summary>Whether a file passes this bit of the page's filters.</summary>
    private bool IsShown(FileEntry entry) =>
        FileKindFilterMatch.Matches(_kindFilter, entry.Kind) && (Filter?.Invoke(entry) ?? true);

    /// <summary>The files ordered the way they are shown.</summary>
    private IEnumerable<FileEntry> Sorted(IEnumerable<FileEntry> entries) =>
        _sort switch
        {
            FileBinSort.Newest => entries.OrderByDescending(entry => entry.DateModified),
            FileBinSort.Largest => entries.OrderByDescending(entry => entry.SizeBytes),
            _ => entries.OrderBy(entry => entry.Name, NaturalNameOrder.Instance),
        };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", _id);
        builder.AddAttribute(2, "class", "b3files b3files-bin" + (ShowTree && IsReady ? " has-tree" : ""));
        builder.AddAttribute(3, "aria-label", Label);

        if (_state == FileStoreState.NotConfigured)
        {
            builder.OpenComponent<FileEmptyState>(4);
            builder.AddAttribute(5, "Title", "Choose a folder first");
            builder.AddAttribute(6, "ChildContent", (RenderFragment) (content =>
                content.AddContent(0, "Files show here once a storage folder has been chosen in settings.")));
            builder.CloseComponent();
        }
        else if (_state == FileStoreState.Unavailable)
        {
            builder.OpenComponent<FileEmptyState>(7);
            builder.AddAttribute(8, "Title", "The folder is not available right now");
            builder.AddAttribute(9, "IsWarning", true);
            builder.AddAttribute(10, "ChildContent", (RenderFragment) (content =>
                content.AddContent(0, "Check that the drive or cloud folder is connected, then try again.")));
            builder.AddAttribute(11, "Actions", (RenderFragment) (actions =>
            {
                actions.OpenElement(0, "button");
                actions.AddAttribute(1, "type", "button");
                actions.AddAttribute(2, "class", "b3files-button");
                actions.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Retry));
                actions.AddContent(4, "Try again");
                actions.CloseElement();
            }));
            builder.CloseComponent();
        }
        else
        {
            // The tree is only rendered once the store is usable, matching the has-tree class
            // above.
            if (ShowTree) RenderTree(builder);

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "b3files-bin-main");
            RenderToolbar(builder);
            RenderStatus(builder);
            RenderContent(builder);
            builder.CloseElement();
        }

        // Rendered outside the state branches, so the dialog stays up even if the store's state
        // changes during a delete.
        if (_pendingDelete != null) RenderDeleteDialog(builder);

        builder.CloseElement();
    }

    private void RenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "b3files-bin-tree");
        builder.OpenComponent<FolderTree>(22);
        builder.AddAttribute(23, "RootFolder", Folder);
        builder.AddAttribute(24, "RootLabel", RootLabel);
        builder.AddAttribute(25, "Selected", _folder);
        builder.AddAttribute(26, "SelectedChanged", EventCallback.Factory.Create<string>(this, SelectFolder));
        builder.AddAttribute(27, "FileCounts", _fileCounts);
        // Kept so Reload and Retry can reload the tree alongside the files.
        builder.AddComponentReferenceCapture(28, value => _tree = (FolderTree) value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "b3files-toolbar");

        if (ShowKindFilter)
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "b3files-chips");
            builder.AddAttribute(44, "role", "group");
            builder.AddAttribute(45, "aria-label", "Show");
            foreach (var filter in FileKindFilterMatch.All)
            {
                builder.OpenElement(46, "button");
                builder.AddAttribute(47, "type", "button");
                builder.AddAttribute(48, "class", "b3files-chip");
                builder.AddAttribute(49, "aria-pressed", filter == _kindFilter ? "true" : "false");
                // The foreach variable is fresh on each pass, so each chip's lambda keeps its own
                // kind.
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetKindFilter(filter)));
                builder.AddContent(51, FileKindFilterMatch.Label(filter));
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(52, "label");
        builder.AddAttribute(53, "for", SortID);
        builder.AddAttribute(54, "class", "b3files-visually-hidden");
        builder.AddContent(55, "Sort files");
        builder.CloseElement();

        builder.OpenElement(56, "select");
        builder.AddAttribute(57, "id", SortID);
        builder.AddAttribute(58, "class", "b3files-select");
        builder.AddAttribute(59, "value", _sort);
        builder.AddAttribute(60, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SortChanged));
        builder.OpenElement(61, "option");
        builder.AddAttribute(62, "value", FileBinSort.Name);
        builder.AddContent(63, "Name");
        builder.CloseElement();
        builder.OpenElement(64, "option");
        builder.AddAttribute(65, "value", FileBinSort.Newest);
        builder.AddContent(66, "Newest first");
        builder.CloseElement();
        builder.OpenElement(67, "option");
        builder.AddAttribute(68, "value", FileBinSort.Largest);
        builder.AddContent(69, "Largest first");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "b3files-segmented");
        builder.AddAttribute(72, "role", "group");
        builder.AddAttribute(73, "aria-label", "View");
        builder.OpenElement(74, "button");
        builder.AddAttribute(75, "type", "button");
        builder.AddAttribute(76, "class", "b3files-segment");
        builder.AddAttribute(77, "aria-pressed", _view == FileBinView.Tiles ? "true" : "false");
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(FileBinView.Tiles)));
        builder.AddContent(79, "Tiles");
        builder.CloseElement();
        builder.OpenElement(80, "button");
        builder.AddAttribute(81, "type", "button");
        builder.AddAttribute(82, "class", "b3files-segment");
        builder.AddAttribute(83, "aria-pressed", _view == FileBinView.List ? "true" : "false");
        builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(FileBinView.List)));
        builder.AddContent(85, "List");
        builder.CloseElement();
        builder.CloseElement();

        if (AllowDownload && _selection.Count > 1)
        {
            builder.OpenElement(86, "button");
            builder.AddAttribute(87, "type", "button");
            builder.AddAttribute(88, "class", "b3files-button");
            builder.AddAttribute(89, "disabled", _zipProgress != null);
            builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadSelection));
            builder.AddContent(91, $"Download {_selection.Count} as a zip");
            builder.CloseElement();
        }

        builder.AddContent(92, ToolbarContent);

        // There is nowhere to upload into when the open folder has gone.
        if (AllowUpload && !_isMissing)
        {
            builder.OpenComponent<FileDropzone>(93);
            builder.AddAttribute(94, "Folder", _folder);
            builder.AddAttribute(95, "Compact", true);
            builder.AddAttribute(96, "MaxFileBytes", MaxUploadBytes);
            builder.AddAttribute(97, "OnUploaded", EventCallback.Factory.Create<FileEntry>(this, Uploaded));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>The selection line, the zip's progress and any callout.</summary>
    private void RenderStatus(RenderTreeBuilder builder)
    {
        builder.OpenElement(110, "p");
        builder.AddAttribute(111, "class", "b3files-selection");
        builder.AddAttribute(112, "role", "status");
        builder.AddAttribute(113, "aria-live", "polite");
        if (_selection.Count > 0)
        {
            builder.OpenElement(114, "span");
            builder.AddAttribute(115, "class", "b3files-selection-summary");
            builder.AddContent(116, SelectionSummary);
            builder.CloseElement();
            builder.OpenElement(117, "button");
            builder.AddAttribute(118, "type", "button");
            builder.AddAttribute(119, "class", "b3files-link-button");
            builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSelection));
            builder.AddContent(121, "Clear selection");
            builder.CloseElement();
        }

        builder.CloseElement();

        if (_zipProgress != null)
        {
            builder.OpenComponent<TransferProgress>(122);
            builder.AddAttribute(123, "Progress", _zipProgress);
            builder.AddAttribute(124, "Label", "Preparing the zip file");
            builder.CloseComponent();
        }

        if (_callout != null)
        {
            builder.OpenElement(125, "p");
            builder.AddAttribute(126, "class", "b3files-callout");
            builder.AddAttribute(127, "role", "alert");
            builder.AddContent(128, _callout);
            builder.CloseElement();
        }
    }

    /// <summary>The files themselves, or whatever stands in for them.</summary>
    private void RenderContent(RenderTreeBuilder builder)
    {
        if (_loadError != null)
        {
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "b3files-callout");
            builder.AddAttribute(142, "role", "alert");
            builder.AddContent(143, _loadError);
            builder.OpenElement(144, "button");
            builder.AddAttribute(145, "type", "button");
            builder.AddAttribute(146, "class", "b3files-button");
            builder.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Retry));
            builder.AddContent(148, "Try again");
            builder.CloseElement();
            builder.CloseElement();
            // A load error replaces the whole content area, including any files from an earlier
            // load.
            return;
        }

        if (_isLoading)
        {
            builder.AddMarkupContent(149, "<p class=\"b3files-hint\">Loading files&hellip;</p>");
            return;
        }

        if (_isMissing)
        {
            builder.OpenComponent<FileEmptyState>(150);
            builder.AddAttribute(151, "Title", "This folder doesn't exist.");
            builder.AddAttribute(152, "IsWarning", true);
            builder.AddAttribute(153, "Actions", (RenderFragment) (actions =>
            {
                // Below the bin, the way back is to the top. At the top itself, only the caller's
                // actions are offered.
                if (IsBelowBin)
                {
                    actions.OpenElement(0, "button");
                    actions.AddAttribute(1, "type", "button");
                    actions.AddAttribute(2, "class", "b3files-link-button");
                    actions.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectFolder(Folder)));
                    actions.AddContent(4, "Back to " + RootName);
                    actions.CloseElement();
                    return;
                }

                actions.AddContent(5, MissingRootActions);
            }));
            builder.CloseComponent();
            return;
        }

        // All files are checked here, and the shown ones below. An empty folder and a folder whose
        // files all fail the filter get different messages.
        if (_files.Count == 0)
        {
            if (EmptyContent != null)
            {
                builder.AddContent(154, EmptyContent(_folder));
                return;
            }

            builder.OpenComponent<FileEmptyState>(155);
            builder.AddAttribute(156, "Title", "This folder is empty");
            builder.AddAttribute(157, "ChildContent", (RenderFragment) (content => content.AddContent(0, EmptyFolderText)));
            builder.CloseComponent();
            return;
        }

        var visible = Visible;
        if (visible.Count == 0)
        {
            if (NoMatchesContent != null)
            {
                builder.AddContent(158, NoMatchesContent(_folder));
                return;
            }

            builder.OpenComponent<FileEmptyState>(159);
            builder.AddAttribute(160, "Title", NoMatchText);
            builder.AddAttribute(161, "ChildContent", (RenderFragment) (content =>
            {
                // With every kind already shown, there is no kind filter to lift, so there is no
                // button.
                if (_kindFilter == FileKindFilter.All) return;
                content.OpenElement(0, "button");
                content.AddAttribute(1, "type", "button");
                content.AddAttribute(2, "class", "b3files-link-button");
                content.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetKindFilter(FileKindFilter.All)));
                content.AddContent(4, "Show all files");
                content.CloseElement();
            }));
            builder.CloseComponent();
            return;
        }

        if (_view == FileBinView.Tiles)
        {
            builder.OpenElement(162, "ul");
            builder.AddAttribute(163, "class", "b3files-grid");
            builder.AddAttribute(164, "aria-label", "Files in " + FolderName);
            foreach (var entry in visible) RenderEntry<FileTile>(builder, entry);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(165, "table");
        builder.AddAttribute(166, "class", "b3files-table");
        builder.AddAttribute(167, "aria-label", "Files in " + FolderName);
        builder.OpenElement(168, "thead");
        builder.OpenElement(169, "tr");
        if (MultiSelect)
        {
            builder.AddMarkupContent(170,
                "<th scope=\"col\" class=\"b3files-cell-check\"><span class=\"b3files-visually-hidden\">Selected</span></th>");
        }

        builder.AddMarkupContent(171, "<th scope=\"col\">Name</th>");
        builder.AddMarkupContent(172, "<th scope=\"col\">Kind</th>");
        builder.AddMarkupContent(173, "<th scope=\"col\">Size</th>");
        builder.AddMarkupContent(174, "<th scope=\"col\">Changed</th>");
        builder.AddMarkupContent(175,
            "<th scope=\"col\" class=\"b3files-cell-menu\"><span class=\"b3files-visually-hidden\">Actions</span></th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(176, "tbody");
        foreach (var entry in visible) RenderEntry<FileListRow>(builder, entry);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>One file as a tile or as a list row, which take the same parameters.</summary>
    private void RenderEntry<TEntryView>(RenderTreeBuilder builder, FileEntry entry)
        where TEntryView : IComponent
    {
        builder.OpenComponent<TEntryView>(200);
        builder.AddAttribute(201, "Entry", entry);
        builder.AddAttribute(202, "IsSelected", IsSelected(entry));
        builder.AddAttribute(203, "ShowCheckbox", MultiSelect);
        builder.AddAttribute(204, "DragItemID", DragItemID?.Invoke(entry));
        builder.AddAttribute(205, "DisabledReason", UnpickableReason(entry));
        builder.AddAttribute(206, "Badge", TileBadge);
        builder.AddAttribute(207, "Menu", MenuFor(entry));
        builder.AddAttribute(208, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, e => Clicked(entry, e)));
        builder.AddAttribute(209, "OnToggle", EventCallback.Factory.Create(this, () => Toggle(entry)));
        builder.AddAttribute(210, "OnContextMenu", EventCallback.Factory.Create(this, () => RequestMenu(entry)));
        builder.AddAttribute(211, "OnOpen", EventCallback.Factory.Create(this, () => Opened(entry)));
        // Keyed by path, so tiles and rows keep their own component state when the sort or the
        // filter reorders them.
        builder.SetKey(entry.RelativePath);
        builder.CloseComponent();
    }

    private void RenderDeleteDialog(RenderTreeBuilder builder)
    {
        // The count is taken now, so the body text matches the title built from the same list.
        var count = _pendingDelete.Count;
        builder.OpenComponent<FilesDialog>(230);
        builder.AddAttribute(231, "Title", DeleteTitle);
        builder.AddAttribute(232, "IsAlert", true);
        builder.AddAttribute(233, "OnClose", EventCallback.Factory.Create(this, CancelDelete));
        builder.AddAttribute(234, "ChildContent", (RenderFragment) (content =>
        {
            content.OpenElement(0, "p");
            content.AddContent(1, count == 1
                ? "This removes the file from the folder. It cannot be undone."
                : "This removes the files from their folders. It cannot be undone.");
            content.CloseElement();
        }));
        builder.AddAttribute(235, "Footer", (RenderFragment) (footer =>
        {
            footer.OpenElement(0, "button");
            footer.AddAttribute(1, "type", "button");
            footer.AddAttribute(2, "class", "b3files-button");
            footer.AddAttribute(3, "data-autofocus");
            footer.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
            footer.AddContent(5, "Cancel");
            footer.CloseElement();
            footer.OpenElement(6, "button");
            footer.AddAttribute(7, "type", "button");
            footer.AddAttribute(8, "class", "b3files-button is-danger");
            // Disabled while deleting, so the files cannot be deleted twice.
            footer.AddAttribute(9, "disabled", _isDeleting);
            footer.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            footer.AddContent(11, _isDeleting ? "Deleting…" : "Delete");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Unsubscribed in DisposeAsync. Otherwise the change source would keep this component
        // alive and keep calling it.
        Changes.Changed += OnFolderChanged;
    }

    protected override async Task OnParametersSetAsync()
    {
        // The last value is nullable, so the first parameter set always copies the kind across,
        // even when it equals the field's starting value.
        if (_lastKindFilterParameter != KindFilter)
        {
            _lastKindFilterParameter = KindFilter;
            _kindFilter = KindFilter;
            // The counts cover only shown files, so a new kind means a recount.
            CountFiles();
        }

        if (_lastViewParameter != View)
        {
            _lastViewParameter = View;
            _view = View;
        }

        if (_lastFilterParameter != Filter)
        {
            _lastFilterParameter = Filter;
            // The test is checked by delegate equality. A lambda built afresh with a new closure
            // on each render counts as a change and recounts every time.
            CountFiles();
        }

        // Checked by reference, so a set handed back unchanged is not copied
        // over the selection again.
        if (_lastSelectedPathsParameter != SelectedPaths)
        {
            _lastSelectedPathsParameter = SelectedPaths;
            // A null SelectedPaths gives an empty selection. A caller that never binds it keeps
            // passing null, which matches the last value, so the selection held inside is not
            // wiped on each parameter set.
            _selection = new HashSet<string>(SelectedPaths ?? new HashSet<string>(), StringComparer.OrdinalIgnoreCase);
        }

        // The caller holds the open folder, which it hands back as a parameter
        // whatever it was. Following that is what keeps choosing a folder from
        // looping, and what makes the next open resume where the last left off.
        var root = RelativePath.Normalize(Folder);
        var newRoot = _loadedBin == null || !_loadedBin.Equals(root, StringComparison.OrdinalIgnoreCase);
        // Compared ordinally, so any change of text counts, even one that only changes letter
        // case. The check at the next return then decides whether a load is really needed.
        var requestedChanged = !string.Equals(_lastCurrentFolderParameter, CurrentFolder, StringComparison.Ordinal);
        _lastCurrentFolderParameter = CurrentFolder;
        if (!newRoot && !requestedChanged) return;

        _loadedBin = root;

        // CurrentFolder is normalised before it is compared, so a caller's "a\b" and "a/b" or a
        // trailing separator name the same folder, provided RelativePath.Normalize treats them
        // alike. A null request always means the top of the bin.
        var requested = CurrentFolder == null ? null : RelativePath.Normalize(CurrentFolder);
        var shownFolder = requested == null || !RelativePath.IsUnder(requested, root) ? root : requested;
        // Same folder, same bin: nothing to load. This is the path taken when the caller hands
        // back the folder SelectFolder has just reported, so choosing a folder loads once, not
        // twice.
        if (!newRoot && shownFolder.Equals(_folder, StringComparison.OrdinalIgnoreCase)) return;

        _folder = shownFolder;
        _isLoading = true;
        await Load();

        if (requested != null && !requested.Equals(_folder, StringComparison.OrdinalIgnoreCase))
        {
            // The folder it was held at is not the one shown: report where it
            // went instead, so opening again does not try the same one.
            await CurrentFolderChanged.InvokeAsync(_folder);
        }
    }

    /// <summary>Shows the files that are there right now.</summary>
    public Task Reload() =>
        InvokeAsync(async () =>
        {
            // A reload queued before disposal does nothing once the bin is gone.
            if (_isDisposed) return;
            await Load();
            // The tree reloads after the files, so its counts and the listing come from the same
            // pass.
            if (_tree != null) await _tree.Reload();
            StateHasChanged();
        });

    private async Task Load()
    {
        // Each load can finish out of order once a batch of uploads has fanned
        // out, and a slower read of an older folder must not replace a result
        // already made for the folder put on since.
        var loadNumber = ++_loadNumber;
        _loadError = null;
        _state = Queries.State;

        // With the store unusable, everything is cleared, including the counts, through a null
        // _binFiles. Any waiting scroll is dropped too, since no listing will come to claim it.
        if (!IsReady)
        {
            _files = Array.Empty<FileEntry>();
            _isMissing = false;
            _binFiles = null;
            CountFiles();
            _isLoading = false;
            _wantedScrollPath = null;
            return;
        }

        try
        {
            // The tree's counts walk every folder below, so they are read at the
            // same time as the folder's own listing rather than after it.
            var binFiles = ShowFileCounts && ShowTree ? ListBin() : Task.FromResult<IReadOnlyList<FileEntry>>(null);
            var listing = await Queries.List(_folder);
            var recursive = await binFiles;
            // A newer load has started, so this result is dropped, and the finally below leaves
            // _isLoading alone for the newer load to clear.
            if (loadNumber != _loadNumber) return;

            // The check asks the store for the folder's own parent, so it is read
            // here while the load still holds its number, for the same reason as
            // the files themselves.
            var missing = await IsMissingFolder(listing);
            if (loadNumber != _loadNumber) return;
            _isMissing = missing;
            _files = listing.Files;

            // Remembered so the selection, which is keyed by path, can be handed
            // back as entries.
            foreach (var file in _files) _known[file.RelativePath] = file;

            _binFiles = recursive;
            CountFiles();
            await DropVanishedFromSelection();
        }
        catch (ArgumentException)
        {
            if (loadNumber != _loadNumber) return;
            _files = Array.Empty<FileEntry>();
            _isMissing = false;
            _loadError = "The files could not be listed because the folder address is not valid.";
        }
        catch
        {
            if (loadNumber != _loadNumber) return;
            _files = Array.Empty<FileEntry>();
            _isMissing = false;
            _loadError = ListFailedText;
        }
        finally
        {
            // Only the latest load may clear the loading state and claim a waiting scroll. An
            // older load finishing late would otherwise hide the spinner over the wrong folder's
            // files.
            if (loadNumber == _loadNumber)
            {
                _isLoading = false;
                ClaimWantedScroll();
            }
        }
    }

    /// <summary>
    /// Whether the folder that is open has been renamed, moved or deleted out
    /// from under it. What that looks like to the store is nothing inside and
    /// no subfolders, which is also what an empty folder answers, so the
    /// parent's listing has to be checked rather than the folder's own: a
    /// folder there shows up as a child of it, and one that has gone does not.
    /// </summary>
    private async Task<bool> IsMissingFolder(FileListing listing)
    {
        // A folder holding anything exists. The store's root always exists, since there is no
        // parent to check it against.
        if (listing.Files.Count > 0 || listing.SubFolders.Count > 0 || _folder.Length == 0) return false;

        // The top of the bin is only reported as gone when it is meant to exist.
        if (!IsBelowBin && !RootMustExist) return false;

        try
        {
            var parent = await Queries.List(RelativePath.Parent(_folder));
            // The name is matched without regard to case, the same way every path in the bin is
            // compared.
            return !parent.SubFolders.Contains(RelativePath.Name(_folder), StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // The parent could not be read either, so it cannot be said that
            // the open folder is gone.
            return false;
        }
    }

    /// <summary>
    /// Every file in the bin below the bin itself, for the folder tree's counts.
    /// Best-effort, since a tree that cannot count shows without them rather
    /// than failing to open.
    /// </summary>
    private async Task<IReadOnlyList<FileEntry>> ListBin()
    {
        try
        {
            // Any failure here gives null, so the tree shows without counts rather than the load
            // failing.
            return await Queries.ListRecursive(RelativePath.Normalize(Folder));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Counts each shown file toward every folder it is in below the bin, itself
    /// included: the count a folder wears is the total for everything under it,
    /// not the total for the files sitting directly in it.
    /// </summary>
    private void CountFiles()
    {
        if (_binFiles == null)
        {
            _fileCounts = null;
            return;
        }

        var bin = RelativePath.Normalize(Folder);
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Only files that pass the kind and the filter are counted, so the tree's numbers match
        // what each folder would show.
        foreach (var file in _binFiles.Where(IsShown))
        {
            var folder = RelativePath.Parent(file.RelativePath);
            while (true)
            {
                // Each shown file adds 1 to its own folder and to every parent above it, up to and
                // including the bin. For example, 3 files in one subfolder two levels below the
                // bin add 3 to that subfolder, 3 to the folder above it and 3 to the bin.
                counts[folder] = counts.GetValueOrDefault(folder) + 1;

                // Stops at the bin, or at the store's root for a file that is
                // not under the bin.
                if (folder.Length == 0 || folder.Equals(bin, StringComparison.OrdinalIgnoreCase)) break;
                folder = RelativePath.Parent(folder);
            }
        }

        _fileCounts = counts;
    }

    /// <summary>
    /// Lets go of anything in the selection that is in the folder that is open
    /// and no longer there, so the summary and the selection are not still
    /// naming it after it has gone.
    /// </summary>
    private async Task DropVanishedFromSelection()
    {
        var listed = _files.Select(entry => entry.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var vanished = _selection
            .Where(path => RelativePath.Parent(path).Equals(_folder, StringComparison.OrdinalIgnoreCase) && !listed.Contains(path))
            .ToList();
        if (vanished.Count == 0) return;

        // Forgotten here, so SelectedEntries cannot hand back a stale entry for a file that has
        // gone.
        foreach (var path in vanished) _known.Remove(path);
        await RaiseSelection(_selection.Except(vanished, StringComparer.OrdinalIgnoreCase));
    }

    private async Task Retry()
    {
        _isLoading = true;
        await Load();
        if (_tree != null) await _tree.Reload();
    }

    /// <summary>The tree's one way to change folder.</summary>
    private async Task SelectFolder(string folder)
    {
        _folder = RelativePath.Normalize(folder);
        _isLoading = true;
        // Reported before the load. The caller's echo of this value then reaches
        // OnParametersSetAsync with _folder already set, and returns there without a second load.
        await CurrentFolderChanged.InvokeAsync(_folder);
        await Load();
    }

    /// <summary>Picks one of the kinds to show, and tells the caller.</summary>
    private async Task SetKindFilter(FileKindFilter filter)
    {
        // Picking the kind already shown neither recounts nor raises the event.
        if (_kindFilter == filter) return;
        _kindFilter = filter;
        CountFiles();
        await KindFilterChanged.InvokeAsync(filter);
    }

    private async Task SetView(FileBinView view)
    {
        if (_view == view) return;
        _view = view;
        await ViewChanged.InvokeAsync(view);
    }

    private void SortChanged(ChangeEventArgs e)
    {
        // An unknown or missing value falls back to sorting by name.
        _sort = Enum.TryParse<FileBinSort>(e.Value?.ToString(), out var sort) ? sort : FileBinSort.Name;
    }

    private bool IsSelected(FileEntry entry) =>
        _selection.Contains(entry.RelativePath);

    /// <summary>Why a file cannot be picked here, or null when it can.</summary>
    private string UnpickableReason(FileEntry entry) =>
        PickMode ? Unpickable?.Invoke(entry) : null;

    private Task Clicked(FileEntry entry, MouseEventArgs e)
    {
        // A file that cannot be picked takes no clicks.
        if (UnpickableReason(entry) != null) return Task.CompletedTask;

        // With multiselect on, picking always toggles, and browsing toggles only with Ctrl or Cmd
        // held. A plain click otherwise replaces the whole selection with this one file.
        if (MultiSelect && (PickMode || e.CtrlKey || e.MetaKey)) return Toggle(entry);
        // In single pick mode, clicking the picked file again unpicks it.
        if (PickMode && IsSelected(entry)) return RaiseSelection(Array.Empty<string>());
        return RaiseSelection(new[] { entry.RelativePath });
    }

    /// <summary>
    /// Tells the caller a file was opened, only when the caller has asked to be
    /// told. Raised with every file in sight, so a preview opens on the whole
    /// folder rather than the one picked.
    /// </summary>
    private Task Opened(FileEntry entry)
    {
        // Nothing happens without a listener, or for a file that cannot be picked.
        if (!OnOpen.HasDelegate || UnpickableReason(entry) != null) return Task.CompletedTask;
        // Visible is worked out afresh here, so the request carries the files in their current
        // filter and order.
        return OnOpen.InvokeAsync(new FileOpenRequest(entry, Visible));
    }

    public Task ScrollToPath(string relativePath)
    {
        return InvokeAsync(() =>
        {
            if (_isDisposed) return;
            var path = RelativePath.Normalize(relativePath);
            // An older waiting request is dropped first, so only the latest call is ever acted on.
            _wantedScrollPath = null;
            if (!ClaimScroll(path))
            {
                // The file is not on show yet. The next load to finish tries again once, through
                // ClaimWantedScroll.
                _wantedScrollPath = path;
                return;
            }

            StateHasChanged();
        });
    }

    /// <summary>
    /// Claims the pending request once, after the load that fills it is done:
    /// until then the file may not be in the listing.
    /// </summary>
    private void ClaimWantedScroll()
    {
        if (_wantedScrollPath == null) return;
        var path = _wantedScrollPath;
        // Cleared before the attempt, so a file that is still missing after the load is given up
        // on rather than retried.
        _wantedScrollPath = null;
        ClaimScroll(path);
    }

    private bool ClaimScroll(string path)
    {
        // Matched without regard to case, but the entry's own path is kept, so the script looks
        // for the path as it was rendered.
        var found = Visible.FirstOrDefault(entry => entry.RelativePath.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (found == null) return false;

        // Kept until a render is done, which then scrolls to it.
        _pendingScrollPath = found.RelativePath;
        return true;
    }

    private Task Toggle(FileEntry entry)
    {
        if (UnpickableReason(entry) != null) return Task.CompletedTask;

        var selection = new HashSet<string>(_selection, StringComparer.OrdinalIgnoreCase);
        // Remove returns false when the path was not selected, so one call both tests and
        // unselects. Without multiselect, adding clears the rest first, so at most one path is
        // ever selected.
        if (!selection.Remove(entry.RelativePath))
        {
            if (!MultiSelect) selection.Clear();
            selection.Add(entry.RelativePath);
        }

        return RaiseSelection(selection);
    }

    /// <summary>Empties the selection. Offered while anything is selected.</summary>
    private Task ClearSelection()
    {
        return RaiseSelection(Array.Empty<string>());
    }

    private async Task RaiseSelection(IEnumerable<string> paths)
    {
        // The caller gets its own copy, not _selection itself, so nothing the caller does to the
        // set it is handed can change the component's selection.
        _selection = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        var selection = new HashSet<string>(_selection, StringComparer.OrdinalIgnoreCase);
        await SelectedPathsChanged.InvokeAsync(selection);

        // The entry lookup may ask the store, so it only runs when someone listens.
        if (SelectedEntriesChanged.HasDelegate)
        {
            // Entries that have gone since they were picked are left out, rather
            // than handed over broken.
            var entries = await SelectedEntries();
            await SelectedEntriesChanged.InvokeAsync(entries);
        }
    }

    /// <summary>
    /// The selection as files, in path order. Paths remembered from a loaded
    /// listing are used as they are; the rest are asked about, and a path that
    /// no longer names a file is left out rather than listed broken.
    /// </summary>
    private async Task<IReadOnlyList<FileEntry>> SelectedEntries()
    {
        var entries = new List<FileEntry>();
        foreach (var path in _selection)
        {
            if (_known.TryGetValue(path, out var known))
            {
                entries.Add(known);
                continue;
            }

            FileEntry found = null;
            try
            {
                found = await Queries.Find(path);
            }
            catch
            {
                // The file could not be read, which is the same as not being
                // there: it is left out of the selection below.
            }

            if (found != null)
            {
                // Cached, so the next lookup of this path does not ask the store again.
                _known[path] = found;
                entries.Add(found);
            }
        }

        // Returned in natural path order, whatever order the selection set holds the paths in.
        return entries.OrderBy(entry => entry.RelativePath, NaturalNameOrder.Instance).ToList();
    }

    /// <summary>Whether an action on this tile acts on the selection instead.</summary>
    private bool ActsOnSelection(FileEntry entry) =>
        IsSelected(entry) && _selection.Count > 1;

    /// <summary>How many files a tile's actions will act on, for the menu's label.</summary>
    private int TargetCountFor(FileEntry entry) =>
        ActsOnSelection(entry) ? _selection.Count : 1;

    /// <summary>
    /// The files an action on this tile acts on: the selection when the tile is
    /// part of one, otherwise the file itself.
    /// </summary>
    private async Task<IReadOnlyList<FileEntry>> TargetsFor(FileEntry entry) =>
        ActsOnSelection(entry) ? await SelectedEntries() : new[] { entry };

    /// <summary>
    /// The same targets without asking the store: files that were never loaded
    /// are left out.
    /// </summary>
    private IReadOnlyList<FileEntry> KnownTargetsFor(FileEntry entry) =>
        !ActsOnSelection(entry)
            ? new[] { entry }
            : _selection
                .Select(path => _known.GetValueOrDefault(path))
                .OfType<FileEntry>()
                .OrderBy(known => known.RelativePath, NaturalNameOrder.Instance)
                .ToList();

    /// <summary>
    /// Asks a file's menu to open when the file was asked for its menu, by
    /// counting the requests made for it.
    /// </summary>
    private int OpenRequestFor(FileEntry entry) =>
        entry.RelativePath.Equals(_menuRequestPath, StringComparison.OrdinalIgnoreCase) ? _menuRequestNumber : 0;

    private void RequestMenu(FileEntry entry)
    {
        _menuRequestPath = entry.RelativePath;
        // The number goes up on every request, so a second request for the same file is still a
        // new value and the menu can open again.
        _menuRequestNumber++;
    }

    /// <summary>The file's menu, or none when there is nothing to offer.</summary>
    private RenderFragment MenuFor(FileEntry entry) =>
        ShowMenus
            ? builder =>
            {
                builder.OpenComponent<FileActionsMenu>(0);
                builder.AddAttribute(1, nameof(FileActionsMenu.Entry), entry);
                builder.AddAttribute(2, nameof(FileActionsMenu.Actions), TileActions);
                builder.AddAttribute(3, nameof(FileActionsMenu.TargetCount), TargetCountFor(entry));
                builder.AddAttribute(4,
                    nameof(FileActionsMenu.Targets),
                    (Func<IReadOnlyList<FileEntry>>) (() => KnownTargetsFor(entry)));
                builder.AddAttribute(5, nameof(FileActionsMenu.OpenRequest), OpenRequestFor(entry));
                builder.AddAttribute(6,
                    nameof(FileActionsMenu.OnAction),
                    EventCallback.Factory.Create<FileTileAction>(this,
                        action => RunAction(action, entry)));
                builder.AddAttribute(7, nameof(FileActionsMenu.AllowDownload), AllowDownload);
                builder.AddAttribute(8,
                    nameof(FileActionsMenu.OnDownload),
                    EventCallback.Factory.Create(this, () => Download(entry)));
                builder.AddAttribute(9, nameof(FileActionsMenu.AllowDelete), AllowDelete);
                builder.AddAttribute(10,
                    nameof(FileActionsMenu.OnDelete),
                    EventCallback.Factory.Create(this, () => AskDelete(entry)));
                builder.CloseComponent();
            }
            : null;

    private async Task RunAction(FileTileAction action, FileEntry entry)
    {
        _callout = null;
        try
        {
            // The targets are awaited before the action runs, so a selection that includes files
            // outside the open folder may first be read from the store.
            await action.Invoke(new FileTileActionContext(entry, await TargetsFor(entry)));
        }
        catch (Exception error)
        {
            _callout = FileErrorText.For(error, action.Label + " did not finish. Try again, or check the folder is available.");
        }
    }

    /// <summary>
    /// Downloads a file, or the selection as a zip when the file is part of
    /// one, and says so on the page when it cannot.
    /// </summary>
    private async Task Download(FileEntry entry)
    {
        _callout = null;
        // Two or more targets go out as one zip. A single file streams as it is.
        var targets = await TargetsFor(entry);
        if (targets.Count > 1)
        {
            await DownloadZip(targets);
            return;
        }

        try
        {
            await Script().Download(entry.Name, await Queries.OpenRead(entry.RelativePath));
        }
        catch (Exception error)
        {
            _callout = FileErrorText.For(error, entry.Name + " could not be downloaded. Try again, or check the folder is available.");
        }
    }

    /// <summary>
    /// Downloads the selection as one zip. A zip cannot go out while another is
    /// still being made.
    /// </summary>
    private async Task DownloadSelection()
    {
        _callout = null;
        await DownloadZip(await SelectedEntries());
    }

    private async Task DownloadZip(IReadOnlyList<FileEntry> entries)
    {
        // Nothing to zip, or a zip already being made: the request is dropped. The toolbar button
        // is also disabled while _zipProgress is set.
        if (entries.Count == 0 || _zipProgress != null) return;

        // Named after the open folder even when the files come from several folders. The store's
        // root gives Files.zip, and a folder whose name is reports gives reports.zip.
        var zipName = (_folder.Length == 0 ? "Files" : RelativePath.Name(_folder)) + ".zip";
        _zipProgress = new FileTransferProgress(zipName, 0, null);
        FileStream zipFile = null;
        try
        {
            // A private file the size of the zip, deleted when it is closed,
            // rather than the whole zip in memory: the download is read as a
            // stream off it.
            var path = Path.Combine(
                Path.GetTempPath(),
                $"b3files-{Guid.NewGuid():N}.zip");
            // CreateNew with a fresh Guid in the name fails rather than open an existing file.
            // FileShare.None keeps other processes out, and DeleteOnClose removes the file when it
            // is disposed below.
            zipFile = new FileStream(path,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                ZipBufferBytes,
                FileOptions.DeleteOnClose | FileOptions.Asynchronous);

            var progress = new CallbackProgress<FileTransferProgress>(
                reported => ShowZipProgress(reported));
            await Commands.WriteZip(
                entries.Select(entry => entry.RelativePath).ToList(),
                zipFile,
                progress);
            // Rewound, because writing the zip leaves the position at its end and the download
            // would otherwise send nothing.
            zipFile.Position = 0;

            await Script().Download(zipName, zipFile);
        }
        catch (Exception error)
        {
            _callout = FileErrorText.For(error, "The zip file could not be made. Try again, or check the folder is available.");
        }
        finally
        {
            // Disposing deletes the temporary file, whether the zip worked or not.
            if (zipFile != null) await zipFile.DisposeAsync();
            // Cleared last. This re-enables the zip button and makes any late progress report a
            // no-op.
            _zipProgress = null;
        }
    }

    /// <summary>
    /// Lets a transfer show while it runs without rendering around every chunk
    /// of a large file. The final result of 1 is always shown, otherwise the
    /// page could be left showing 99% after the zip has come out perfectly.
    /// </summary>
    private async Task ShowZipProgress(FileTransferProgress reported)
    {
        // A report arriving after the zip has finished, or after disposal, must not bring the
        // progress bar back.
        if (_zipProgress == null || _isDisposed) return;

        _zipProgress = reported;
        var now = DateTime.UtcNow;
        // Reports less than 100 ms after the last render are stored but not rendered. The first
        // report always renders, because the last render time starts at its minimum. Reports at 0,
        // 40, 90 and 130 ms render at 0 and 130.
        if ((now - _lastProgressRender).TotalMilliseconds < ProgressRenderIntervalMilliseconds &&
            reported.Fraction != 1)
            return;

        _lastProgressRender = now;
        try
        {
            // Rendering goes through InvokeAsync so a report from any thread reaches the renderer
            // on its own context.
            await InvokeAsync(StateHasChanged);
        }
        catch (ObjectDisposedException)
        {
            // The bin went away while a render was queued.
        }
    }

    /// <summary>
    /// Asks before deleting the file, or the whole selection when the file is
    /// part of one.
    /// </summary>
    private async Task AskDelete(FileEntry entry)
    {
        _callout = null;
        // A selection can reach outside the open folder, so the targets may be read from the store
        // before the dialog opens.
        _pendingDelete = await TargetsFor(entry);
    }

    private void CancelDelete()
    {
        // Cancelling is ignored while a delete runs, so the dialog stays up until it has finished.
        if (!_isDeleting) _pendingDelete = null;
    }

    /// <summary>
    /// Deletes the files one by one, stopping at the first that fails, then
    /// reloads so the page shows what is really left.
    /// </summary>
    private async Task ConfirmDelete()
    {
        // A second Confirm press while the first is still running does nothing.
        if (_pendingDelete == null || _isDeleting) return;

        _isDeleting = true;
        var deleted = new List<string>();
        try
        {
            // Deleted in order. The first failure ends the loop, so deleted holds only the paths
            // that really went.
            foreach (var entry in _pendingDelete)
            {
                await Commands.Delete(entry.RelativePath);
                deleted.Add(entry.RelativePath);
            }
        }
        catch (Exception error)
        {
            _callout = FileErrorText.For(error, "Not every file could be deleted. Try again, or check the folder is available.");
        }
        finally
        {
            _isDeleting = false;
            _pendingDelete = null;
        }

        // The dialog is gone, so focus falls back to the sort control unless
        // something else has taken it.
        _isFocusFallbackPending = true;

        // Checked after the loaded entries have been forgotten. Otherwise a
        // failed reread could leave a deleted path in the selection merely
        // because the old loaded entry is still the best evidence available.
        foreach (var path in deleted) _known.Remove(path);
        // The selection is only raised when a deleted path was in it, so callers hear nothing when
        // it did not change.
        if (deleted.Count > 0 && _selection.Overlaps(deleted))
            await RaiseSelection(_selection.Except(deleted, StringComparer.OrdinalIgnoreCase));
        // Reloaded even after a failure, so the page shows the files that are really left.
        await Load();
    }

    /// <summary>Reloads rather than adding the file, so the page is what it says it is.</summary>
    private Task Uploaded(FileEntry entry) =>
        Load();

    /// <summary>
    /// Reloads when the changed folder is the bin or something under it, so a
    /// delete or an upload made elsewhere shows up while the page is open. The
    /// tree is reloaded with it, so its counts follow.
    /// </summary>
    private void OnFolderChanged(string changedFolder)
    {
        // The handler is synchronous and does not await the reload. ReloadOnUIThread catches its
        // own exceptions, so none go unobserved.
        if (_isDisposed || !RelativePath.IsUnder(changedFolder, Folder)) return;
        ReloadOnUIThread();
    }

    private async Task ReloadOnUIThread()
    {
        try
        {
            // A reload that outlasts the bin throws the disposed exception,
            // which is not a failure to report.
            await Reload();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception)
        {
            _loadError = ListFailedText;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Taken after the render that follows a claim, so the tile or row is in the page by the
        // time the script looks for it.
        var path = _pendingScrollPath;
        if (path != null)
        {
            _pendingScrollPath = null;
            await Script().Invoke("scrollToPath", _id, path);
        }

        if (!_isFocusFallbackPending) return;

        _isFocusFallbackPending = false;

        // The Sort select owns the region and exists on every state. Focus
        // transferred elsewhere is deliberately not stolen back.
        await Script().Invoke("focusIfLost", SortID);
    }

    /// <summary>
    /// Created on first use only, so a bin that never scrolls or downloads never makes one.
    /// </summary>
    private FilesScript Script() =>
        _script ??= new FilesScript(JS);

    public async ValueTask DisposeAsync()
    {
        // Set first, so reloads and progress reports still queued see the bin as gone.
        _isDisposed = true;
        Changes.Changed -= OnFolderChanged;
        // The script is created lazily, so there may be nothing to dispose.
        if (_script != null) await _script.DisposeAsync();
    }
}
