/*
 * Renders FilePreviewPane for entries looked up through the registered IFileQueries and checks
 * what each kind of file previews as. Text shows up to TextPreviewMaxBytes, images come back as
 * data URLs, a registered IFilePreviewProvider covers a kind of its own, and other files get a
 * no-preview message. Loads run in the background, so assertions wait for the render. Two private
 * helpers supply a provider for .stl files and a store that holds one file's read until the test
 * ends it.
 */
using TELTATRO.FilesContext.Blick.Components;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Previews;
using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.FilesContext.Tests;

public class PreviewTests : BlickContext
{
    /// <summary>
    /// Result blocks until the store's lookup ends, and the ! takes the file as present.
    /// </summary>
    private FileEntry Entry(string path) =>
        Services.GetRequiredService<IFileQueries>().Find(path).Result!;

    [Fact]
    public void The_pane_shows_a_text_file_and_downloads_it_through_the_script()
    {
        Temp.Write("notes.md", "# Notes");
        var pane = Render<FilePreviewPane>(parameters => parameters.Add(p => p.Entry, Entry("notes.md")));

        pane.WaitForAssertion(() => Assert.Equal("# Notes", pane.Find(".b3files-preview-text").TextContent));
        // The meta line joins kind and size: "# Notes" is 7 bytes, so "7 B".
        Assert.Contains("Document · 7 B", pane.Find(".b3files-preview-meta").TextContent);
        // The head's button downloads through the script's downloadFromStream, whose first
        // argument is the file name.
        pane.Find(".b3files-preview-head .b3files-button").Click();

        pane.WaitForAssertion(() => Assert.Equal("notes.md", Script.Invocations["downloadFromStream"].Single().Arguments[0]));
    }

    [Fact]
    public void Long_text_is_cut_images_are_embedded_providers_fill_in_and_the_rest_has_no_preview()
    {
        // Ten bytes over the limit makes the pane cut the text to exactly TextPreviewMaxBytes
        // characters and say so, naming the limit as 256 KB.
        Temp.Write("long.log", new string('a', FilePreviewPane.TextPreviewMaxBytes + 10));
        File.WriteAllBytes(Temp.PathOf("dot.png"), [137, 80, 78, 71]);
        Temp.Write("model.stl", "solid");
        Temp.Write("data.bin");
        // Registered before the pane renders, so the pane can use it for model.stl.
        Services.AddSingleton<IFilePreviewProvider>(new StlAsText());

        var pane = Render<FilePreviewPane>(parameters => parameters.Add(p => p.Entry, Entry("long.log")));
        pane.WaitForAssertion(() => Assert.Contains("Showing the first 256 KB.", pane.Markup));
        Assert.Equal(FilePreviewPane.TextPreviewMaxBytes, pane.Find(".b3files-preview-text").TextContent.Length);

        // A new Entry replaces the old preview: the image arrives as a base64 data URL with the
        // png type, and the cut notice is gone.
        pane.Render(parameters => parameters.Add(p => p.Entry, Entry("dot.png")));
        pane.WaitForAssertion(() => Assert.Equal("data:image/png;base64,iVBORw==", pane.Find("img").GetAttribute("src")));
        Assert.DoesNotContain("Showing the first", pane.Markup);

        pane.Render(parameters => parameters.Add(p => p.Entry, Entry("model.stl")));
        pane.WaitForAssertion(() => Assert.Equal("STL: solid", pane.Find(".b3files-preview-text").TextContent));

        // With AllowDownload false the head has no button at all.
        pane.Render(parameters => parameters.Add(p => p.Entry, Entry("data.bin")).Add(p => p.AllowDownload, false));
        pane.WaitForAssertion(() => Assert.Contains("There is no preview for this kind of file.", pane.Markup));
        Assert.Empty(pane.FindAll(".b3files-preview-head button"));
    }

    [Fact]
    public void A_read_that_fails_after_another_file_is_picked_leaves_no_error_under_that_file()
    {
        Temp.Write("held.txt");
        Temp.Write("next.txt", "next");
        // Wraps the real store so that only held.txt's read waits; registered last, it is the
        // IFileQueries both Entry and the pane resolve.
        var store = new HeldRead(new FolderFileStore(Temp.Root), "held.txt");
        Services.AddSingleton<IFileQueries>(store);

        var pane = Render<FilePreviewPane>(parameters => parameters.Add(p => p.Entry, Entry("held.txt")));
        // Switching to next.txt before held.txt's read ends makes the later failure belong to a
        // file no longer shown.
        pane.Render(parameters => parameters.Add(p => p.Entry, Entry("next.txt")));
        pane.WaitForAssertion(() => Assert.Equal("next", pane.Find(".b3files-preview-text").TextContent));
        var renders = pane.RenderCount;
        // Failing the held read must bring a render but no error callout; waiting on RenderCount
        // shows the pane has handled it before the check.
        store.Held.SetException(new IOException("gone"));

        pane.WaitForState(() => pane.RenderCount > renders);
        Assert.Empty(pane.FindAll(".b3files-callout"));
    }

    /// <summary>A store whose reads of one file wait until the test ends them.</summary>
    private sealed class HeldRead(IFileQueries store, string heldPath) : IFileQueries
    {
        public readonly TaskCompletionSource<byte[]> Held = new();
        public FileStoreState State => store.State;
        public Task<FileListing> List(string relativeFolder, CancellationToken token = default) => store.List(relativeFolder, token);
        public Task<IReadOnlyList<FileEntry>> ListRecursive(string relativeFolder, CancellationToken token = default) =>
            store.ListRecursive(relativeFolder, token);
        public Task<FileEntry?> Find(string relativePath, CancellationToken token = default) => store.Find(relativePath, token);
        public Task<Stream> OpenRead(string relativePath, CancellationToken token = default) => store.OpenRead(relativePath, token);
        /// <summary>
        /// Only reads of heldPath wait on Held; everything else goes to the wrapped store.
        /// </summary>
        public Task<byte[]> ReadBytes(string relativePath, CancellationToken token = default) =>
            relativePath == heldPath ? Held.Task : store.ReadBytes(relativePath, token);
        public string? URLFor(string relativePath) => store.URLFor(relativePath);
    }

    /// <summary>A provider for one kind the browser cannot show.</summary>
    private sealed class StlAsText : IFilePreviewProvider
    {
        /// <summary>
        /// Matches the ending only, case-sensitively.
        /// </summary>
        public bool CanPreview(string relativePath) => relativePath.EndsWith(".stl");

        public Task<FilePreview?> Preview(string relativePath) =>
            Task.FromResult<FilePreview?>(new FilePreview(FilePreviewKind.Text, null, "STL: solid"));
    }
}
