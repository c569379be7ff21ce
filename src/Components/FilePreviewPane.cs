/*
 * Shows a preview of one selected file, with its name, kind, size and change date, and an optional
 * Download button. When the Entry parameter changes, OnParametersSetAsync clears the old state and
 * asks PreviewOf for a FilePreview. PreviewOf tries a URL the store serves, then an embedded
 * image, then a text read, then each injected IFilePreviewProvider, and ends with Unavailable. The
 * counter _loadNumber is shared by these steps, so a load that finishes after a newer one began
 * shows neither its preview nor its error. BuildRenderTree turns the stored preview into an img,
 * video, iframe, pre or notice card, with a loading hint while it is null.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Policies;
using TELTATRO.FilesContext.Core.Previews;
using TELTATRO.FilesContext.Core.Stores;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace TELTATRO.FilesContext.Blick.Components;

public class FilePreviewPane: ComponentBase, IAsyncDisposable
{
    // At most this much of a text file is shown; a larger file is cut off, and
    // the pane says so.
    public const int TextPreviewMaxBytes = 256 * 1024;

    // An image the store serves no URL for is embedded in the page only up to
    // this size.
    public const long InlineImageMaxBytes = 5L * 1024 * 1024;

    /// <summary>
    /// Used only through FilesScript, which the first Download creates and DisposeAsync releases.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IFileQueries Queries { get; set; } = null!;
    /// <summary>
    /// Asked in enumeration order once the built-in previews do not apply or have failed; the first
    /// non-null preview wins.
    /// </summary>
    [Inject] private IEnumerable<IFilePreviewProvider> Providers { get; set; } = Array.Empty<IFilePreviewProvider>();

    [Parameter] public FileEntry? Entry { get; set; }
    [Parameter] public bool AllowDownload { get; set; } = true;

    private FilePreview? _preview;
    /// <summary>
    /// The entry the current state belongs to, compared with Entry so that a re-render with the
    /// same entry does not reload.
    /// </summary>
    private FileEntry? _loadedFor;
    private FilesScript? _script;
    /// <summary>
    /// Set by ReadText when only the first TextPreviewMaxBytes were read; it drives the "Showing
    /// the first" hint.
    /// </summary>
    private bool _isTruncated;

    // Shown to the user when reading or downloading the file fails.
    private string? _error;

    /// <summary>
    /// Incremented for each new load; after awaiting, a load compares its own copy with this and
    /// drops its result if a newer load has begun. Example: picking A starts load 1 and picking B
    /// starts load 2, so when A's read ends 1 ≠ 2 and A's preview is dropped.
    /// </summary>
    private int _loadNumber;

    protected override async Task OnParametersSetAsync()
    {
        // Compared with Equals, so the same entry passed again, as on a parent re-render, keeps
        // the shown preview and any error.
        if (Equals(_loadedFor, Entry)) return;
        _loadedFor = Entry;
        // Cleared before the await so the pane shows the loading hint while the new file loads,
        // not the previous file's preview.
        _preview = null;
        _error = null;
        _isTruncated = false;
        // With no entry nothing loads, and the empty state is drawn.
        if (Entry is null) return;
        var loadNumber = ++_loadNumber;
        var preview = await PreviewOf(Entry);
        if (loadNumber == _loadNumber) _preview = preview;
    }

    private async Task<FilePreview> PreviewOf(FileEntry entry)
    {
        // Taken before the first await, so a read that fails after the user picked another file
        // does not put its error under that file.
        var loadNumber = _loadNumber;
        // A null kind matches none of the branches below and goes straight to the providers.
        var kind = NativePreviewKind.Of(entry.RelativePath);
        if (kind is FilePreviewKind.Image or FilePreviewKind.Video or FilePreviewKind.Pdf)
        {
            // Image, video and PDF are shown from a store URL when there is one; without one, only
            // images may still be embedded, and video and PDF fall through to the providers.
            var url = Queries.URLFor(entry.RelativePath);
            if (url is not null) return new FilePreview(kind.Value, url, null);
        }

        // Reached for images that have no URL. At up to 5,242,880 bytes the bytes are embedded; a
        // larger image goes to the providers.
        if (kind == FilePreviewKind.Image && entry.SizeBytes <= InlineImageMaxBytes)
        {
            // A failed read sets the error but does not return, so the providers still get a
            // chance and Unavailable remains the last result.
            try { return new FilePreview(FilePreviewKind.Image, await DataURLOf(entry), null); }
            catch (Exception e) { if (loadNumber == _loadNumber) _error = FileErrorText.For(e, "The image could not be read. Try again, or check the folder is available."); }
        }
        else if (kind == FilePreviewKind.Text)
        {
            // Text needs no URL, and a failed read falls through to the providers in the same way.
            try { return new FilePreview(FilePreviewKind.Text, null, await ReadText(entry)); }
            catch (Exception e) { if (loadNumber == _loadNumber) _error = FileErrorText.For(e, "The text could not be read. Try again, or check the folder is available."); }
        }

        foreach (var provider in Providers)
        {
            try
            {
                // A provider that throws in CanPreview or Preview is skipped, just like one that
                // declines.
                if (!provider.CanPreview(entry.RelativePath)) continue;
                var preview = await provider.Preview(entry.RelativePath);
                if (preview is not null) return preview;
            }
            catch (Exception) { continue; }
        }
        // Reached when every step declined or failed; the notice card then offers Download if it
        // is allowed.
        return new FilePreview(FilePreviewKind.Unavailable, null, null);
    }

    private async Task<string> DataURLOf(FileEntry entry)
    {
        // The data URL carries the type taken from the path and the bytes as base64, which uses 4
        // characters for every 3 bytes, so a 5,242,880-byte image becomes about 7 million
        // characters.
        var contentType = FileContentType.Of(entry.RelativePath);
        var bytes = await Queries.ReadBytes(entry.RelativePath);
        return $"data:{contentType};base64,{Convert.ToBase64String(bytes)}";
    }

    private async Task<string> ReadText(FileEntry entry)
    {
        // A file of up to 262,144 bytes is decoded whole; from 262,145 bytes on, only the first
        // 262,144 are read.
        if (entry.SizeBytes <= TextPreviewMaxBytes)
            return System.Text.Encoding.UTF8.GetString(await Queries.ReadBytes(entry.RelativePath));

        _isTruncated = true;
        await using var content = await Queries.OpenRead(entry.RelativePath);
        var buffer = new byte[TextPreviewMaxBytes];
        var total = 0;
        // ReadAsync may return fewer bytes than asked for, so the loop keeps filling the rest of
        // the buffer until it is full or a read returns 0 at the end of the stream.
        for (int read; total < buffer.Length
            && (read = await content.ReadAsync(buffer.AsMemory(total))) > 0;)
            total += read;
        // Decodes only the bytes actually read; a cut through a multi-byte character turns that
        // last character into the decoder's replacement character.
        return System.Text.Encoding.UTF8.GetString(buffer, 0, total);
    }

    private async Task Download()
    {
        if (Entry is null) return;
        // The previous error is cleared so that only the outcome of this attempt shows.
        _error = null;
        try
        {
            // Created once and reused by later downloads; DisposeAsync releases it.
            var script = _script ??= new FilesScript(JS);
            await script.Download(Entry.Name, await Queries.OpenRead(Entry.RelativePath));
        }
        catch (Exception e) { _error = FileErrorText.For(e, $"{Entry.Name} could not be downloaded. Try again, or check the folder is available."); }
    }

    public async ValueTask DisposeAsync()
    {
        // Only Download ever creates the script, so a pane never used for a download has nothing
        // to release.
        if (_script is not null) await _script.DisposeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        // is-empty marks the pane while no file is selected.
        builder.AddAttribute(1, "class", "b3files b3files-preview" + (Entry is null ? " is-empty" : ""));
        builder.AddAttribute(2, "aria-label", Entry is null ? "Preview" : $"Preview of {Entry.Name}");
        if (Entry is null)
        {
            builder.OpenComponent<FileEmptyState>(3);
            builder.AddComponentParameter(4, "Title", "No file selected");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
                content.AddContent(6, "Select a file to preview it here.")));
            builder.CloseComponent();
        }
        else
        {
            // Null while a load runs; the hint stays until OnParametersSetAsync stores the result.
            if (_preview is null)
            {
                builder.AddMarkupContent(7, "<p class=\"b3files-hint\">Loading the preview&hellip;</p>");
            }
            else
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "b3files-preview-body"
                    + (_preview.Kind is FilePreviewKind.Image or FilePreviewKind.Video ? " is-media" : ""));
                switch (_preview.Kind)
                {
                    case FilePreviewKind.Image:
                        builder.OpenElement(10, "img");
                        builder.AddAttribute(11, "class", "b3files-preview-image");
                        builder.AddAttribute(12, "src", _preview.URL);
                        builder.AddAttribute(13, "alt", Entry.Name);
                        builder.CloseElement();
                        break;
                    case FilePreviewKind.Video:
                        builder.OpenElement(14, "video");
                        builder.AddAttribute(15, "class", "b3files-preview-video");
                        builder.AddAttribute(16, "src", _preview.URL);
                        builder.AddAttribute(17, "controls");
                        builder.AddAttribute(18, "preload", "metadata");
                        builder.AddAttribute(19, "aria-label", Entry.Name);
                        builder.CloseElement();
                        break;
                    case FilePreviewKind.Pdf:
                        builder.OpenElement(20, "iframe");
                        builder.AddAttribute(21, "class", "b3files-preview-frame");
                        builder.AddAttribute(22, "src", _preview.URL);
                        builder.AddAttribute(23, "title", $"Preview of {Entry.Name}");
                        builder.CloseElement();
                        break;
                    case FilePreviewKind.Text:
                        builder.OpenElement(24, "pre");
                        builder.AddAttribute(25, "class", "b3files-preview-text");
                        builder.AddAttribute(26, "tabindex", "0");
                        builder.AddAttribute(27, "aria-label", $"Text of {Entry.Name}");
                        builder.AddContent(28, _preview.Text);
                        builder.CloseElement();
                        // Shown under the text only when ReadText cut it, with the size text for
                        // 262,144 bytes.
                        if (_isTruncated)
                        {
                            builder.OpenElement(29, "p");
                            builder.AddAttribute(30, "class", "b3files-hint");
                            builder.AddContent(31, "Showing the first ");
                            builder.AddContent(32, FileSizeText.Of(TextPreviewMaxBytes));
                            builder.AddContent(33, ". Download the file to see all of it.");
                            builder.CloseElement();
                        }
                        break;
                    // Unavailable, and any other kind, lands here; the second line appears only
                    // when Download is offered.
                    default:
                        builder.OpenElement(34, "div");
                        builder.AddAttribute(35, "class", "b3files-preview-card");
                        builder.AddMarkupContent(36, "<p>There is no preview for this kind of file.</p>");
                        if (AllowDownload)
                        {
                            builder.AddMarkupContent(37, "<p>Download it to open it in its own application.</p>");
                        }
                        builder.CloseElement();
                        break;
                }
                builder.CloseElement();
            }
            // The header with the name and details follows the body in both the loading and the
            // loaded state.
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "b3files-preview-head");
            builder.OpenElement(40, "h3");
            builder.AddAttribute(41, "class", "b3files-preview-title");
            builder.AddAttribute(42, "title", Entry.Name);
            builder.AddContent(43, Entry.Name);
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n            ");
            builder.OpenElement(45, "p");
            builder.AddAttribute(46, "class", "b3files-preview-meta");
            builder.AddContent(47, FileKindText.Of(Entry.Kind));
            builder.AddContent(48, " · ");
            builder.AddContent(49, FileSizeText.Of(Entry.SizeBytes));
            builder.AddContent(50, " · changed ");
            builder.AddContent(51, FileDateText.Of(Entry.DateModified));
            builder.CloseElement();
            if (AllowDownload)
            {
                builder.OpenElement(52, "button");
                builder.AddAttribute(53, "type", "button");
                builder.AddAttribute(54, "class", "b3files-button");
                builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Download));
                builder.AddContent(56, "Download");
                builder.CloseElement();
            }
            builder.CloseElement();
            // role alert lets screen readers announce a read or download failure as soon as it
            // appears.
            if (_error is not null)
            {
                builder.OpenElement(57, "p");
                builder.AddAttribute(58, "class", "b3files-callout");
                builder.AddAttribute(59, "role", "alert");
                builder.AddContent(60, _error);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }
}
