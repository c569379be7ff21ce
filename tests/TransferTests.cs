/*
 * Exercises the file components by rendering them. It covers uploads through FileBin and
 * FileDropzone, downloads of one entry or a multi-selection, and deletion behind a confirm dialog.
 * Each test writes real files under Temp and renders a component with parameters that switch on
 * one feature. It then drives the component through InputFile uploads, menu choices or
 * ctrl-clicks, and checks both the rendered markup and the file system.
 */
using TELTATRO.FilesContext.Blick.Components;
using TELTATRO.FilesContext.Core.Files;
using Microsoft.AspNetCore.Components.Forms;

namespace TELTATRO.FilesContext.Tests;

public class TransferTests : BlickContext
{
    [Fact]
    public void An_upload_from_the_bins_dropzone_lands_in_the_open_folder_and_the_bin_lists_it()
    {
        // The bin opens "in" as its current folder, so that folder has to exist before anything is
        // uploaded into it.
        Directory.CreateDirectory(Temp.PathOf("in"));
        var bin = Render<FileBin>(parameters => parameters.Add(p => p.CurrentFolder, "in").Add(p => p.AllowUpload, true));

        bin.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("hello", "new.txt"));

        // The upload and the reload that follows finish asynchronously, so the listing is polled
        // until it shows the new file.
        bin.WaitForAssertion(() => Assert.Equal(["new.txt"], Shown(bin)));
        Assert.Equal("hello", File.ReadAllText(Temp.PathOf("in/new.txt")));
        Assert.Contains("uploaded", bin.Find(".b3files-upload.is-done").TextContent);
    }

    [Fact]
    public void The_dropzone_says_why_a_file_was_too_large_refused_or_one_of_too_many()
    {
        Temp.Write("taken.txt");
        var uploaded = new List<FileEntry>();
        var zone = Render<FileDropzone>(parameters => parameters
            .Add(p => p.Folder, "").Add(p => p.MaxFileBytes, 4).Add(p => p.OnUploaded, uploaded.Add));
        var input = zone.FindComponent<InputFile>();

        input.UploadFiles(InputFileContent.CreateFromText("12345", "big.txt"),
            InputFileContent.CreateFromText("1", "taken.txt"), InputFileContent.CreateFromText("1", "ok.txt"));

        // The error texts are read only once all three uploads have reached a done or failed
        // state.
        zone.WaitForAssertion(() => Assert.Equal(3, zone.FindAll(".b3files-upload.is-done, .b3files-upload.is-failed").Count));
        Assert.Equal(["big.txt is 5 B; the largest file this page can upload is 4 B.",
            "taken.txt is already in this folder, so it was not uploaded."],
            zone.FindAll(".b3files-error").Select(error => error.TextContent));
        Assert.Equal("ok.txt", Assert.Single(uploaded).RelativePath);

        // MaxFilesAtOnce + 1 files (101, going by the expected message) go in one batch. The whole
        // batch is refused, so not even 0.txt is written.
        input.UploadFiles(Enumerable.Range(0, FileDropzone.MaxFilesAtOnce + 1)
            .Select(i => InputFileContent.CreateFromText("1", $"{i}.txt")).ToArray());
        zone.WaitForAssertion(() => Assert.Equal("Choose at most 100 files at a time.", zone.Find(".b3files-error").TextContent));
        Assert.False(File.Exists(Temp.PathOf("0.txt")));
    }

    [Fact]
    public async Task A_files_menu_downloads_it_and_two_targets_go_out_as_one_zip_named_after_the_folder()
    {
        Temp.Write("docs/a.txt");
        Temp.Write("docs/b.txt");
        var bin = Render<FileBin>(parameters => parameters
            .Add(p => p.Folder, "docs").Add(p => p.AllowDownload, true).Add(p => p.MultiSelect, true));

        await ChooseFromMenu(bin, "docs/a.txt", "Download");
        // Downloads go through the recorded downloadFromStream script call, whose first argument
        // is the download's file name.
        bin.WaitForAssertion(() => Assert.Equal("a.txt", Script.Invocations["downloadFromStream"].Single().Arguments[0]));

        // A plain click selects a.txt and a ctrl-click adds b.txt, so the toolbar offers the
        // two-file zip.
        await EntryButton(bin, "docs/a.txt").ClickAsync(new());
        await EntryButton(bin, "docs/b.txt").ClickAsync(new() { CtrlKey = true });
        await bin.FindAll(".b3files-toolbar .b3files-button").Single(button => button.TextContent == "Download 2 as a zip").ClickAsync(new());
        // [^1] takes the latest call. The zip is named after the open folder "docs".
        bin.WaitForAssertion(() => Assert.Equal("docs.zip", Script.Invocations["downloadFromStream"][^1].Arguments[0]));

        // Opening the menu on an entry that is part of the selection offers the zip of the whole
        // selection, which makes the third download.
        await ChooseFromMenu(bin, "docs/b.txt", "Download 2 files as a zip");
        bin.WaitForAssertion(() => Assert.Equal(3, Script.Invocations["downloadFromStream"].Count));
        Assert.Empty(bin.FindAll(".b3files-callout"));
    }

    [Fact]
    public async Task Delete_asks_first_then_removes_the_file_and_reloads()
    {
        Temp.Write("a.txt");
        Temp.Write("b.txt");
        var bin = Render<FileBin>(parameters => parameters.Add(p => p.AllowDelete, true));

        await ChooseFromMenu(bin, "a.txt", "Delete");
        Assert.Equal("Delete a.txt?", bin.Find(".b3files-dialog-title").TextContent);
        await bin.Find(".b3files-dialog-foot .is-danger").ClickAsync(new());

        bin.WaitForAssertion(() => Assert.Equal(["b.txt"], Shown(bin)));
        Assert.False(File.Exists(Temp.PathOf("a.txt")));
        Assert.Empty(bin.FindAll(".b3files-dialog"));
    }

    [Fact]
    public async Task Deleting_a_selection_stops_at_the_first_failure_and_Cancel_deletes_nothing()
    {
        Temp.Write("a.txt");
        Temp.Write("b.txt");
        var bin = Render<FileBin>(parameters => parameters.Add(p => p.AllowDelete, true).Add(p => p.MultiSelect, true));
        await EntryButton(bin, "a.txt").ClickAsync(new());
        await EntryButton(bin, "b.txt").ClickAsync(new() { CtrlKey = true });

        await ChooseFromMenu(bin, "a.txt", "Delete 2 files");
        // Clicking the first footer button, Cancel per the test name, closes the dialog and leaves
        // both files in place.
        await bin.Find(".b3files-dialog-foot .b3files-button").ClickAsync(new());
        Assert.Empty(bin.FindAll(".b3files-dialog"));
        Assert.True(File.Exists(Temp.PathOf("a.txt")));

        await ChooseFromMenu(bin, "b.txt", "Delete 2 files");
        File.Delete(Temp.PathOf("a.txt"));
        // Replacing a.txt with a directory of the same name makes its deletion fail.
        Directory.CreateDirectory(Temp.PathOf("a.txt"));
        await bin.Find(".b3files-dialog-foot .is-danger").ClickAsync(new());

        bin.WaitForAssertion(() => Assert.Equal("Not every file could be deleted. Try again, or check the folder is available.",
            bin.Find(".b3files-callout").TextContent));
        // b.txt survives because deletion stops at the failure on a.txt.
        Assert.True(File.Exists(Temp.PathOf("b.txt")));
    }
}
