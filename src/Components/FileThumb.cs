/*
 * Draws a file's thumbnail: an img for an Image, a muted looping video for a Gif, and a kind glyph
 * for any other kind or when the store gives no URL. OnParametersSet looks the URL up once per
 * path and change date, and BuildRenderTree picks the markup from that URL and the entry's kind.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// A File's Thumbnail — its Kind glyph, or the image or animation itself when the store
/// serves a URL for it.
/// </summary>
public class FileThumb: ComponentBase
{
    [Inject] private IFileQueries Queries { get; set; } = null!;

    [Parameter, EditorRequired] public FileEntry Entry { get; set; } = null!;

    /// <summary>
    /// The lowercased kind name, used as a CSS class suffix; for example, Image gives is-image.
    /// </summary>
    private string KindClass => Entry.Kind.ToString().ToLowerInvariant();

    private string? _url;
    /// <summary>
    /// The path and change date the URL was fetched for; if the date changes on the same path, the
    /// URL is looked up again.
    /// </summary>
    private (string Path, DateTimeOffset DateModified)? _urlFor;

    protected override void OnParametersSet()
    {
        var urlFor = (Entry.RelativePath, Entry.DateModified);
        if (_urlFor == urlFor) return;
        _urlFor = urlFor;
        // Only Image and Gif entries ask for a URL; every other kind keeps null and draws the
        // glyph.
        _url = Entry.Kind is FileKind.Image or FileKind.Gif
            ? Queries.URLFor(Entry.RelativePath)
            : null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "b3files-thumb");
        if (_url is not null && Entry.Kind == FileKind.Image)
        {
            builder.OpenElement(2, "img");
            builder.AddAttribute(3, "src", _url);
            builder.AddAttribute(4, "loading", "lazy");
            builder.AddAttribute(5, "decoding", "async");
            // An alt with no value marks the image as decorative.
            builder.AddAttribute(6, "alt");
            builder.AddAttribute(7, "draggable", "false");
            // If the image fails to load, the parent div gets is-failed; the Image label after the
            // img belongs to that failed state.
            builder.AddAttribute(8, "onerror", "this.parentElement.classList.add('is-failed')");
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n        ");
            builder.AddMarkupContent(10, "<span class=\"b3files-thumb-icon b3files-thumb-failed\" aria-hidden=\"true\">Image</span>");
        }
        else if (_url is not null && Entry.Kind == FileKind.Gif)
        {
            builder.OpenElement(11, "video");
            builder.AddAttribute(12, "src", _url);
            builder.AddAttribute(13, "muted");
            builder.AddAttribute(14, "preload", "metadata");
            builder.AddAttribute(15, "playsinline");
            builder.AddAttribute(16, "tabindex", "-1");
            builder.AddAttribute(17, "aria-hidden", "true");
            builder.AddAttribute(18, "draggable", "false");
            builder.AddAttribute(23, "autoplay");
            builder.AddAttribute(24, "loop");
            // The muted attribute mutes only a parsed element, and a browser autoplays only a muted
            // video before the user has touched the page, so the element is muted as it loads.
            builder.AddAttribute(25, "onloadstart", "this.muted = true");
            builder.CloseElement();
        }
        else
        {
            // Reached for kinds with no URL lookup and for Image or Gif entries the store gave no
            // URL for.
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "b3files-thumb-icon is-" + KindClass);
            builder.AddAttribute(21, "aria-hidden", "true");
            builder.AddContent(22, FileKindText.Of(Entry.Kind));
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
