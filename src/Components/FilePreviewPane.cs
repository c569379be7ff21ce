using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Policies;
using TELTATRO.FilesContext.Core.Previews;
using TELTATRO.FilesContext.Core.Stores;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// Shows the selected entry's preview and facts, with an optional Download button. The preview is
/// loaded again only when Entry changes. While it loads, a hint is shown.
/// </summary>
public class FilePreviewPane: ComponentBase, IAsyncDisposable
{
    // At most this much of a text file is shown; a larger file is cut off, and
    // the pane says so.
    public const int TextPreviewMaxBytes = 256 * 1024;

    // An image the store serves no URL for is embedded in the page only up to
    // this size.
    public const long InlineImageMaxBytes = 5L * 1024 * 1024;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IFileQueries Queries { get; set; } = null!;
    [Inject] private IEnumerable<IFilePreviewProvider> Providers { get; set; } = Array.Empty<IFilePreviewProvider>();

    [Parameter] public FileEntry? Entry { get; set; }
    [Parameter] public bool AllowDownload { get; set; } = true;

    private FilePreview? _preview;
    private FileEntry? _loadedFor;
    private FilesScript? _script;
    private bool _isTruncated;

    // Shown to the user when reading or downloading the file fails.
    private string? _error;

    private int _loadNumber;

    protected override async Task OnParametersSetAsync()
    {
        // A re-render that passes the same entry keeps the preview already loaded, so nothing is
        // read again. The match uses FileEntry's Equals.
        if (Equals(_loadedFor, Entry)) return;
        _loadedFor = Entry;
        // Clear what belongs to the previous file first. Otherwise its preview, error or cut-off
        // hint would show under the new name. A null _preview renders as "Loading".
        _preview = null;
        _error = null;
        _isTruncated = false;
        if (Entry is null) return;
        // Each load takes a number. If the user picks another file while this one is still
        // loading, the older result arrives with a stale number and is dropped.
        var loadNumber = ++_loadNumber;
        var preview = await PreviewOf(Entry);
        if (loadNumber == _loadNumber) _preview = preview;
    }

    private async Task<FilePreview> PreviewOf(FileEntry entry)
    {
        // Taken before the first await, so a read that fails after the user picked another file
        // does not put its error under that file.
        var loadNumber = _loadNumber;
        var kind = NativePreviewKind.Of(entry.RelativePath);
        // Image, video and PDF go straight to a URL when the store has one. Without a URL, video
        // and PDF skip to the providers.
        if (kind is FilePreviewKind.Image or FilePreviewKind.Video or FilePreviewKind.Pdf)
        {
            var content = Queries.URLFor(entry.RelativePath);
            if (content is not null) return new FilePreview(kind.Value, content, null);
        }

        // Without a URL, an image is embedded as base64, which is about 4/3 of its size. At the 5
        // MiB limit, 5,242,880 bytes become 6,990,508 characters plus the prefix. Larger images go
        // to the providers.
        if (kind == FilePreviewKind.Image && entry.SizeBytes <= InlineImageMaxBytes)
        {
            try { return new FilePreview(FilePreviewKind.Image, await DataURLOf(entry), null); }
            catch (Exception e) { if (loadNumber == _loadNumber) _error = FileErrorText.For(e, $"The image could not be read. Try again, or check the folder is available."); }
        }
        else if (kind == FilePreviewKind.Text)
        {
            try { return new FilePreview(FilePreviewKind.Text, null, await ReadText(entry)); }
            catch (Exception e) { if (loadNumber == _loadNumber) _error = FileErrorText.For(e, $"The text could not be read. Try again, or check the folder is available."); }
        }

        // Providers are tried in the order they were registered, and the first non-null preview
        // wins. A provider that throws is skipped, not reported.
        foreach (var provider in Providers)
        {
            try
            {
                if (!provider.CanPreview(entry.RelativePath)) continue;
                var preview = await provider.Preview(entry.RelativePath);
                if (preview is not null) return preview;
            }
            catch (Exception) { continue; }
        }
        // No way to preview was found, so the "no preview" card is shown.
        return new FilePreview(FilePreviewKind.Unavailable, null, null);
    }

    private async Task<string> DataURLOf(FileEntry entry)
    {
        var ct = FileContentType.Of(entry.RelativePath);
        var bytes = await Queries.ReadBytes(entry.RelativePath);
        return $"data:{ct};base64,{Convert.ToBase64String(bytes)}";
    }

    private async Task<string> ReadText(FileEntry entry)
    {
        // A file within the limit (262,144 bytes) is read whole.
        if (entry.SizeBytes <= TextPreviewMaxBytes)
            return System.Text.Encoding.UTF8.GetString(await Queries.ReadBytes(entry.RelativePath));

        _isTruncated = true;
        await using var content = await Queries.OpenRead(entry.RelativePath);
        var buffer = new byte[TextPreviewMaxBytes];
        var total = 0;
        // ReadAsync may return fewer bytes than asked for, so keep reading until the buffer is
        // full or the stream returns 0. A stream shorter than SizeBytes just yields less text.
        for (int read; total < buffer.Length
            && (read = await content.ReadAsync(buffer.AsMemory(total))) > 0;)
            total += read;
        // A cut at a byte count can split a multi-byte UTF-8 character. The decoder turns those
        // trailing bytes into U+FFFD rather than throwing.
        return System.Text.Encoding.UTF8.GetString(buffer, 0, total);
    }

    private async Task Download()
    {
        if (Entry is null) return;
        _error = null;
        try
        {
            // The script is created on the first download, reused after that, and released in
            // DisposeAsync.
            var script = _script ??= new FilesScript(JS);
            var fileName = Entry.Name;
            var content = await Queries.OpenRead(Entry.RelativePath);
            await script.Download(fileName, content);
        }
        catch (Exception e) { _error = FileErrorText.For(e, $"{Entry.Name} could not be downloaded. Try again, or check the folder is available."); }
    }

    public async ValueTask DisposeAsync()
    {
        // There is nothing to release if no download ever ran.
        if (_script is not null) await _script.DisposeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "b3files b3files-preview" + (Entry is null ? " is-empty" : ""));
        __builder.AddAttribute(2, "aria-label", Entry is null ? "Preview" : $"Preview of {Entry.Name}");
        if (Entry is null)
        {
            __builder.OpenComponent<FileEmptyState>(3);
            __builder.AddComponentParameter(4, "Title", "No file selected");
            __builder.AddAttribute(5, "ChildContent", (RenderFragment)(__content =>
                __content.AddContent(6, "Select a file to preview it here.")));
            __builder.CloseComponent();
        }
        else
        {
            if (_preview is null)
            {
                __builder.AddMarkupContent(7, "<p class=\"b3files-hint\">Loading the preview&hellip;</p>");
            }
            else
            {
                __builder.OpenElement(8, "div");
                __builder.AddAttribute(9, "class", "b3files-preview-body"
                    + (_preview.Kind is FilePreviewKind.Image or FilePreviewKind.Video ? " is-media" : ""));
                switch (_preview.Kind)
                {
                    case FilePreviewKind.Image:
                        __builder.OpenElement(10, "img");
                        __builder.AddAttribute(11, "class", "b3files-preview-image");
                        __builder.AddAttribute(12, "src", _preview.URL);
                        __builder.AddAttribute(13, "alt", Entry.Name);
                        __builder.CloseElement();
                        break;
                    case FilePreviewKind.Video:
                        __builder.OpenElement(14, "video");
                        __builder.AddAttribute(15, "class", "b3files-preview-video");
                        __builder.AddAttribute(16, "src", _preview.URL);
                        __builder.AddAttribute(17, "controls");
                        __builder.AddAttribute(18, "preload", "metadata");
                        __builder.AddAttribute(19, "aria-label", Entry.Name);
                        __builder.CloseElement();
                        break;
                    case FilePreviewKind.Pdf:
                        __builder.OpenElement(20, "iframe");
                        __builder.AddAttribute(21, "class", "b3files-preview-frame");
                        __builder.AddAttribute(22, "src", _preview.URL);
                        __builder.AddAttribute(23, "title", $"Preview of {Entry.Name}");
                        __builder.CloseElement();
                        break;
                    case FilePreviewKind.Text:
                        __builder.OpenElement(24, "pre");
                        __builder.AddAttribute(25, "class", "b3files-preview-text");
                        __builder.AddAttribute(26, "tabindex", "0");
                        __builder.AddAttribute(27, "aria-label", $"Text of {Entry.Name}");
                        __builder.AddContent(28, _preview.Text);
                        __builder.CloseElement();
                        // _isTruncated is set only by ReadText, so this hint appears only under a
                        // text preview.
                        if (_isTruncated)
                        {
                            __builder.OpenElement(29, "p");
                            __builder.AddAttribute(30, "class", "b3files-hint");
                            __builder.AddContent(31, "Showing the first ");
                            __builder.AddContent(32, FileSizeText.Of(TextPreviewMaxBytes));
                            __builder.AddContent(33, ". Download the file to see all of it.");
                            __builder.CloseElement();
                        }
                        break;
                    default:
                        __builder.OpenElement(34, "div");
                        __builder.AddAttribute(35, "class", "b3files-preview-card");
                        __builder.AddMarkupContent(36, "<p>There is no preview for this kind of file.</p>");
                        if (AllowDownload)
                        {
                            __builder.AddMarkupContent(37, "<p>Download it to open it in its own application.</p>");
                        }
                        __builder.CloseElement();
                        break;
                }
                __builder.CloseElement();
            }
            __builder.OpenElement(38, "div");
            __builder.AddAttribute(39, "class", "b3files-preview-head");
            __builder.OpenElement(40, "h3");
            __builder.AddAttribute(41, "class", "b3files-preview-title");
            __builder.AddAttribute(42, "title", Entry.Name);
            __builder.AddContent(43, Entry.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(44, "\n            ");
            __builder.OpenElement(45, "p");
            __builder.AddAttribute(46, "class", "b3files-preview-meta");
            __builder.AddContent(47, FileKindText.Of(Entry.Kind));
            __builder.AddContent(48, " · ");
            __builder.AddContent(49, FileSizeText.Of(Entry.SizeBytes));
            __builder.AddContent(50, " · changed ");
            __builder.AddContent(51, FileDateText.Of(Entry.DateModified));
            __builder.CloseElement();
            if (AllowDownload)
            {
                __builder.OpenElement(52, "button");
                __builder.AddAttribute(53, "type", "button");
                __builder.AddAttribute(54, "class", "b3files-button");
                __builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Download));
                __builder.AddContent(56, "Download");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The error sits below the head, so it shows alongside whichever preview the fallback
            // produced.
            if (_error is not null)
            {
                __builder.OpenElement(57, "p");
                __builder.AddAttribute(58, "class", "b3files-callout");
                __builder.AddAttribute(59, "role", "alert");
                __builder.AddContent(60, _error);
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
    }
}
