/*
 * Checks the core's rules without rendering anything: path normalizing and containment, which
 * paths count as plain, size text and kinds by extension, and a FolderFileStore on a temporary
 * folder that lists, refuses, uploads and zips. Each store test makes its own TempStore and
 * disposes it through using, so no test sees another's files. FolderChangeSource is checked on its
 * own, by writing a file slowly and awaiting its Changed event. Two private helpers make progress
 * reports arrive synchronously and make a source stream fail partway.
 */
using System.IO.Compression;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Policies;
using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.FilesContext.Tests;

public class CoreRulesTests
{
    [Fact]
    public void RelativePath_normalizes_and_compares_whole_segments_ignoring_case()
    {
        // Backslashes become slashes, doubled separators collapse and leading and trailing ones
        // are dropped; null gives the empty root path.
        Assert.Equal("a/b", RelativePath.Normalize(@"\a//b\"));
        Assert.Equal("", RelativePath.Normalize(null));
        Assert.Equal(["a", "b"], RelativePath.Segments("a/b/"));
        Assert.Equal("b", RelativePath.Name("a/b"));
        Assert.Equal("", RelativePath.Name(""));
        Assert.Equal("a", RelativePath.Parent("a/b"));
        Assert.Equal("", RelativePath.Parent("a"));
        // IsUnder compares whole segments and ignores case; a path counts as under itself, a
        // trailing slash on the folder is ignored, and every path is under the root "".
        Assert.True(RelativePath.IsUnder("A/b", "a"));
        Assert.True(RelativePath.IsUnder("a", "a/"));
        Assert.True(RelativePath.IsUnder("x", ""));
        // A shared prefix is not enough: "ab" is not under "a", and a folder is not under its own
        // child.
        Assert.False(RelativePath.IsUnder("ab", "a"));
        Assert.False(RelativePath.IsUnder("a", "a/b"));
    }

    /// <summary>
    /// A path is plain only while it stays inside the store: the root and relative paths with
    /// spaces pass, while rooted, UNC, drive-lettered, climbing-above-the-root and
    /// control-character paths fail.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("a/b c/d.txt", true)]
    [InlineData("/etc", false)]
    [InlineData(@"\\server\share", false)]
    [InlineData("C:/x", false)]
    [InlineData("a/../../b", false)]
    [InlineData("a\u0001b", false)]
    public void FileKeys_refuses_paths_that_leave_the_store(string path, bool plain) =>
        Assert.Equal(plain, FileKeys.IsPlainRelativePath(path));

    [Fact]
    public void Sizes_kinds_and_types_follow_the_extension_and_1024()
    {
        // Worked: 1536 / 1024 = 1.5 gives "1.5 KB", 256 * 1024 gives a whole "256 KB" with no
        // decimals, and 1 << 30 is 1024 cubed, so "1 GB".
        Assert.Equal("512 B", FileSizeText.Of(512));
        Assert.Equal("1.5 KB", FileSizeText.Of(1536));
        Assert.Equal("256 KB", FileSizeText.Of(256 * 1024));
        Assert.Equal("1 GB", FileSizeText.Of(1L << 30));
        // Extension checks ignore case and the folders in the path; a name with no extension falls
        // to Other.
        Assert.Equal(FileKind.Image, FileKindByExtension.Of("a/b.GIF"));
        Assert.Equal(FileKind.Document, FileKindByExtension.Of("notes.txt"));
        Assert.Equal(FileKind.Other, FileKindByExtension.Of("archive"));
        // The test expects .JPG to map to image/jpeg while .txt gets the generic octet-stream
        // type, not a text type.
        Assert.Equal("image/jpeg", FileContentType.Of("x.JPG"));
        Assert.Equal("application/octet-stream", FileContentType.Of("x.txt"));
    }

    [Fact]
    public async Task Store_is_ready_only_while_its_folder_is_there_and_lists_a_missing_folder_empty()
    {
        using var temp = new TempStore();
        temp.Write("a/one.txt");
        var store = new FolderFileStore(temp.Root, "store");
        Assert.Equal(FileStoreState.Ready, store.State);

        var listing = (await store.List(""));
        Assert.Equal(["a"], listing.SubFolders);
        // A folder that does not exist lists as empty rather than throwing.
        Assert.Empty((await store.List("gone")).Files);
        Assert.Equal("a/one.txt", (await store.ListRecursive("")).Single().RelativePath);
        Assert.Null(await store.Find("a/none.txt"));
        // With a URL base, URLFor escapes the path (the space becomes %20) and puts the base in
        // front; a store built without one gives null.
        Assert.Equal("store/a%20b/c.png", store.URLFor("a b/c.png"));
        Assert.Null(new FolderFileStore(temp.Root).URLFor("a/one.txt"));

        // State follows the folder: deleting it after construction makes the same store report
        // Unavailable.
        Directory.Delete(temp.Root, recursive: true);
        Assert.Equal(FileStoreState.Unavailable, store.State);
    }

    [Fact]
    public async Task Store_refuses_a_path_outside_it_a_name_that_is_not_plain_and_a_file_already_there()
    {
        using var temp = new TempStore();
        temp.Write("taken.txt", "old");
        var store = new FolderFileStore(temp.Root);

        // Paths that leave the store throw ArgumentException from List and ReadBytes, while Upload
        // reports a bad name as FileRefusedException whose message names the file.
        await Assert.ThrowsAsync<ArgumentException>(() => store.List("../"));
        await Assert.ThrowsAsync<ArgumentException>(() => store.ReadBytes("/etc/passwd"));
        var notPlain = await Assert.ThrowsAsync<FileRefusedException>(() =>
            store.Upload(new FileUpload("", "../up.txt", new MemoryStream([1]), 1)));
        Assert.Contains("../up.txt", notPlain.Message);
        var taken = await Assert.ThrowsAsync<FileRefusedException>(() =>
            store.Upload(new FileUpload("", "taken.txt", new MemoryStream([1]), 1)));
        Assert.Contains("taken.txt", taken.Message);
        // The refused upload must leave the existing file's content as it was.
        Assert.Equal("old", File.ReadAllText(temp.PathOf("taken.txt")));
    }

    [Fact]
    public async Task Upload_reports_progress_up_to_the_full_size_and_leaves_nothing_when_the_copy_fails()
    {
        using var temp = new TempStore();
        Directory.CreateDirectory(temp.PathOf("in"));
        var store = new FolderFileStore(temp.Root);
        var reports = new List<FileTransferProgress>();
        // The test expects more than one progress report for these 200,000 bytes; the last must
        // reach fraction 1 and the full byte count.
        var content = new byte[200_000];

        var entry = await store.Upload(new FileUpload("in", "big.bin", new MemoryStream(content), content.Length),
            new SyncProgress(reports.Add));

        // DateModified is taken from the result itself, so the record equality checks path, kind
        // and size.
        Assert.Equal(new FileEntry("in/big.bin", FileKind.Other, content.Length, entry.DateModified), entry);
        Assert.True(reports.Count > 1);
        Assert.Equal(1, reports[^1].Fraction);
        Assert.Equal(content.Length, reports[^1].BytesDone);

        // FailingStream yields three bytes and then throws; the store must pass the IOException on
        // and remove the partly written file.
        await Assert.ThrowsAsync<IOException>(() =>
            store.Upload(new FileUpload("in", "broken.bin", new FailingStream(), 10)));
        Assert.False(File.Exists(temp.PathOf("in/broken.bin")));
    }

    [Fact]
    public async Task WriteZip_holds_the_files_under_their_paths_and_leaves_the_stream_open()
    {
        using var temp = new TempStore();
        temp.Write("a/one.txt", "1");
        temp.Write("two.txt", "22");
        var store = new FolderFileStore(temp.Root);
        var reports = new List<FileTransferProgress>();
        using var zipStream = new MemoryStream();

        // Entries keep the paths given, in that order; the last report counts 1 + 2 = 3 content
        // bytes.
        await store.WriteZip(["a/one.txt", "two.txt"], zipStream, new SyncProgress(reports.Add));

        // WriteZip must not dispose the caller's stream, so it can be rewound and read back.
        Assert.True(zipStream.CanRead);
        zipStream.Position = 0;
        using var zip = new ZipArchive(zipStream);
        Assert.Equal(["a/one.txt", "two.txt"], zip.Entries.Select(entry => entry.FullName));
        Assert.Equal(3, reports[^1].BytesDone);
        Assert.Equal(1, reports[^1].Fraction);
    }

    [Fact]
    public async Task FolderChangeSource_tells_the_folder_of_a_new_file_once_its_writing_ends()
    {
        using var temp = new TempStore();
        Directory.CreateDirectory(temp.PathOf("sub"));
        using var source = new FolderChangeSource(temp.Root);
        var path = temp.PathOf("sub/new.txt");
        // RunContinuationsAsynchronously keeps the awaiting test from resuming on the watcher's
        // thread inside the handler; the handler reads the length when the event fires, so 8
        // proves the event came after the last write.
        var changed = new TaskCompletionSource<(string, long)>(TaskCreationOptions.RunContinuationsAsynchronously);
        source.Changed += folder => changed.TrySetResult((folder, new FileInfo(path).Length));

        // Written in steps a moment apart, as an upload writes its chunks, for longer than the quiet time.
        using (var stream = File.Create(path))
            for (var i = 0; i < 8; i++)
            {
                // Eight writes about 100 ms apart keep the file busy for roughly 800 ms, so an
                // event raised early would see fewer than 8 bytes.
                Thread.Sleep(100);
                stream.WriteByte(1);
                stream.Flush();
            }

        Assert.Equal(FileWatchState.Watching, source.State);
        // The event names the folder relative to the root, "sub", not the file; a source on a
        // missing folder reports Inactive.
        Assert.Equal(("sub", 8L), await changed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(FileWatchState.Inactive, new FolderChangeSource(temp.PathOf("none")).State);
    }

    /// <summary>Reports on the calling thread, so a test sees every report before the call returns.</summary>
    private sealed class SyncProgress(Action<FileTransferProgress> report) : IProgress<FileTransferProgress>
    {
        public void Report(FileTransferProgress value) => report(value);
    }

    /// <summary>A source that breaks after its first bytes, as a dropped connection does.</summary>
    private sealed class FailingStream : MemoryStream
    {
        /// <summary>
        /// Set by the first read; every later ReadAsync throws.
        /// </summary>
        private bool _readOnce;

        public FailingStream() : base([1, 2, 3]) { }

        /// <summary>
        /// The first call returns the three buffered bytes through the base stream, as a connection
        /// does before it drops.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            if (_readOnce) throw new IOException("The connection dropped.");
            _readOnce = true;
            return base.ReadAsync(buffer, token);
        }
    }
}
