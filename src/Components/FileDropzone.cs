using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TELTATRO.FilesContext.Core;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Policies;
using TELTATRO.FilesContext.Core.Stores;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// An area files can be dropped on or chosen from, uploading each of them into
/// <see cref="Folder"/> and showing how each upload went.
/// </summary>
public class FileDropzone : ComponentBase, IDisposable
{
    [Inject]
    private IFileCommands Commands { get; set; } = null!;

    /// <summary>
    /// The folder the uploaded files are added to.
    ///
    /// The upload still crosses <see cref="IFileCommands"/> into Core, so the
    /// decision whether to take these bytes is made there, not here.
    /// </summary>
    [Parameter, EditorRequired]
    public string Folder { get; set; } = "";

    /// <summary>
    /// Raised once for each accepted upload, with the metadata stored for it:
    /// refreshing the listing and the like are the host's business.
    /// </summary>
    [Parameter]
    public EventCallback<FileEntry> OnUploaded { get; set; }

    /// <summary>
    /// A compact area with a shorter prompt instead of the full drop area.
    /// </summary>
    [Parameter]
    public bool Compact { get; set; }

    /// <summary>
    /// The largest single file this component uploads, in bytes. Larger files
    /// are refused with a message before any of their bytes are read.
    /// </summary>
    [Parameter]
    public long MaxFileBytes { get; set; } = DefaultMaxFileBytes;

    // One GiB, rather than Blazor's own 500 KiB default.
    public const long DefaultMaxFileBytes = 1024L * 1024 * 1024;

    // At most this many files go per choice, so one session cannot buffer an
    // unbounded number of streams; a larger choice is refused with a message.
    public const int MaxFilesAtOnce = 100;

    /// <summary>
    /// The file types offered, in the input's <c>accept</c> form - say
    /// <c>.jpg, .png</c>.
    /// </summary>
    [Parameter]
    public string? Accept { get; set; }

    /// <summary>
    /// Many files at once, or one only.
    /// </summary>
    [Parameter]
    public bool Multiple { get; set; } = true;

    /// <summary>
    /// The prompt - <see langword="null"/> for this component's own words.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// A fresh id per instance keeps each label's for attribute tied to its own input when several
    /// dropzones share a page.
    /// </summary>
    private readonly string _id = "b3files-drop-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// _isUploading disables the input for the whole batch, so a second choice cannot start while
    /// FilesChosen is still looping.
    /// </summary>
    private bool _isOver, _isUploading, _isDisposed;
    private string? _message;
    private readonly List<UploadRow> _uploads = [];

    // Progress of an upload still in flight is reported once per read, so
    // those reports render only every so often - a large upload's read count
    // would otherwise dwarf its actual work.
    private const int ProgressRenderIntervalMilliseconds = 100;
    /// <summary>
    /// Starts at DateTime's default, far in the past, so the first progress report of the session
    /// always renders.
    /// </summary>
    private DateTime _lastProgressRender;

    // What one upload became - in flight, done, or stopped and said why, kept
    // until the next choice.
    private sealed class UploadRow(string fileName, FileTransferProgress progress)
    {
        public string FileName { get; } = fileName;
        public FileTransferProgress Progress { get; set; } = progress;
        public bool IsDone { get; set; }
        public string? Error { get; set; }
    }

    private string InputID => _id + "-input";
    private string ZoneClass => "b3files b3files-dropzone" + (Compact ? " is-compact" : "") + (_isOver ? " is-over" : "");

    private static string UploadClass(UploadRow upload) =>
        "b3files-upload" + (upload.IsDone ? " is-done" : "") + (upload.Error is not null ? " is-failed" : "");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ZoneClass);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "b3files-dropzone-target");
        builder.AddAttribute(4, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => _isOver = true));
        builder.AddAttribute(5, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => _isOver = false));
        builder.AddAttribute(6, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => _isOver = false));

        builder.OpenElement(7, "label");
        builder.AddAttribute(8, "for", InputID);
        builder.AddAttribute(9, "class", "b3files-dropzone-text");
        builder.AddContent(10, Label ?? (Compact ? "Upload files" : "Drop files here, or click to choose them"));
        builder.CloseElement();
        builder.AddMarkupContent(11, " ");

        builder.OpenComponent<InputFile>(12);
        builder.AddComponentParameter(13, "id", InputID);
        builder.AddComponentParameter(14, "class", "b3files-dropzone-input");
        builder.AddComponentParameter(15, "multiple", Multiple);
        builder.AddComponentParameter(16, "accept", Accept);
        // The input stays disabled until the finally block in FilesChosen clears _isUploading.
        builder.AddComponentParameter(17, "disabled", _isUploading);
        builder.AddComponentParameter(18, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, FilesChosen));
        builder.CloseComponent();
        builder.CloseElement();

        if (_uploads.Count > 0)
        {
            builder.OpenElement(19, "ul");
            builder.AddAttribute(20, "class", "b3files-uploads");
            builder.AddAttribute(21, "aria-label", "Uploads");

            // Completed uploads show their result until the next choice
            foreach (UploadRow upload in _uploads)
            {
                // Sequence numbers repeat for each row and rows carry no key, so they are matched
                // by position; rows are only appended during a batch and removed before the next
                // one.
                builder.OpenElement(22, "li");
                builder.AddAttribute(23, "class", UploadClass(upload));
                // Done wins over failed, so a row with both set shows as uploaded while its
                // message still lists below.
                if (upload.IsDone)
                {
                    builder.OpenElement(24, "span");
                    builder.AddAttribute(25, "class", "b3files-upload-done");
                    builder.AddContent(26, upload.FileName);
                    builder.AddContent(27, " ");
                    builder.AddMarkupContent(28, "<span class=\"b3files-upload-mark\">uploaded</span>");
                    builder.CloseElement();
                }
                else if (upload.Error == null)
                {
                    builder.OpenComponent<TransferProgress>(29);
                    builder.AddComponentParameter(30, "Progress", upload.Progress);
                    builder.AddComponentParameter(31, "Label", "Uploading " + upload.FileName);
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenElement(32, "span");
                    builder.AddAttribute(33, "class", "b3files-upload-failed");
                    builder.AddContent(34, upload.FileName);
                    builder.AddContent(35, " ");
                    builder.AddMarkupContent(36, "<span class=\"b3files-upload-mark\">not uploaded</span>");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "b3files-dropzone-errors");
        builder.AddAttribute(39, "role", "status");
        builder.AddAttribute(40, "aria-live", "polite");
        // The messages sit in a polite live region so screen readers announce them; the row itself
        // only says "not uploaded".
        foreach (UploadRow failed in _uploads.Where(upload => upload.Error != null))
        {
            builder.OpenElement(41, "p");
            builder.AddAttribute(42, "class", "b3files-error");
            builder.AddContent(43, failed.Error);
            builder.CloseElement();
        }
        if (_message is not null)
        {
            builder.OpenElement(44, "p");
            builder.AddAttribute(45, "class", "b3files-error");
            builder.AddContent(46, _message);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Clears what the last choice left, refuses an oversized choice as a whole, then uploads the
    /// files one after another, in order.
    /// </summary>
    private async Task FilesChosen(InputFileChangeEventArgs e)
    {
        // A drop onto the input may not reach the target's handlers, so reset here too
        _isOver = false;
        _message = null;
        // Every row ends done or failed once its Upload returns, so after a finished batch this
        // empties the list.
        _uploads.RemoveAll(upload => upload.IsDone || upload.Error is not null);

        // GetMultipleFiles throws when more files are chosen than its limit, so the count is
        // checked first to give a message instead; choosing 101 files uploads none of them.
        if (e.FileCount > MaxFilesAtOnce)
        {
            _message = $"Choose at most {MaxFilesAtOnce} files at a time.";
            return;
        }

        // Each upload is awaited before the next begins, so at most one stream is open at a time.
        _isUploading = true;
        try
        {
            foreach (IBrowserFile file in e.GetMultipleFiles(MaxFilesAtOnce))
            {
                await Upload(file);
            }
        }
        finally
        {
            // Runs even when the loop ends in an exception, so the input never stays disabled.
            _isUploading = false;
        }
    }

    private async Task Upload(IBrowserFile file)
    {
        // The row starts at 0 of file.Size bytes so it can show before any read.
        UploadRow upload = new(file.Name, new FileTransferProgress(file.Name, 0, file.Size));
        _uploads.Add(upload);

        // Refused here, before any of its bytes are read
        if (file.Size > MaxFileBytes)
        {
            upload.Error = $"{file.Name} is {FileSizeText.Of(file.Size)}; the largest file this page can upload is {FileSizeText.Of(MaxFileBytes)}.";
            // No render is asked for here; the refused row shows with the next file's render or
            // when the handler finishes.
            return;
        }

        // The row says so at once, not only once the first bytes have been read
        StateHasChanged();

        try
        {
            // The same limit is passed on because OpenReadStream otherwise applies its own, much
            // smaller default.
            await using Stream content = file.OpenReadStream(MaxFileBytes);
            CallbackProgress<FileTransferProgress> progress = new(reported => ShowProgress(upload, reported));
            FileEntry stored = await Commands.Upload(new FileUpload(Folder, file.Name, content, file.Size), progress);
            // Set only after the store returned an entry, and before the host hears of it.
            upload.IsDone = true;
            await OnUploaded.InvokeAsync(stored);
        }
        catch (Exception ex)
        {
            // Any failure stays on this row, so the remaining files of the batch still upload.
            upload.Error = FileErrorText.For(ex, file.Name + " could not be uploaded. Try again, or check the folder is available.");
        }
    }

    // Reports from an upload arrive once per read: this applies the latest
    // figure and redraws at most every so often, so a long upload's
    // re-renders do not dwarf its work.
    private async Task ShowProgress(UploadRow upload, FileTransferProgress reported)
    {
        // Reports arriving after Dispose are dropped; Dispose does not stop the upload itself.
        if (_isDisposed)
            return;

        upload.Progress = reported;
        DateTime now = DateTime.UtcNow;

        // The finished figure always shows
        bool isFinished = reported.Fraction == 1;
        // With the 100 ms interval, reports 40 and 90 ms after the last render are skipped and one
        // at 130 ms renders; the report at Fraction 1 renders regardless.
        if ((now - _lastProgressRender).TotalMilliseconds < ProgressRenderIntervalMilliseconds && !isFinished)
            return;

        _lastProgressRender = now;

        // Reports may arrive off the renderer's own sync context; a disposed
        // component is just one nobody is looking at any more.
        try { await InvokeAsync(StateHasChanged); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Only silences progress redraws; an upload in flight still runs to its end.
    /// </summary>
    public void Dispose() => _isDisposed = true;
}
