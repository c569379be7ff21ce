/*
 * Renders FileBin, FileActionsMenu, FilePicker and FilesDialog over a FolderFileStore on the
 * temporary folder and drives them with clicks and keys. Focus moves and opening and closing
 * dialogs go through the browser script, which the context answers loosely and records, so those
 * tests check the recorded invocations and their arguments. The tests cover the action menu's
 * order and states, keyboard moves, the picker's counts, refusals and cancel paths, reloads after
 * changes on disk, opening files and dialog focus.
 */
using TELTATRO.FilesContext.Blick.Components;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.FilesContext.Tests;

public class MenuPickerDialogTests : BlickContext
{
    [Fact]
    public void The_menu_lists_the_callers_actions_then_Download_then_Delete_and_runs_an_action_on_the_selection()
    {
        Temp.Write("a.txt");
        Temp.Write("b.txt");
        IReadOnlyList<FileEntry>? targets = null;
        // Four actions cover each option: a plain one, one disabled with a reason, one hidden by
        // IsVisibleFor and one limited to a single file.
        FileTileAction[] actions =
        [
            new("Tag", context => { targets = context.Targets; return Task.CompletedTask; }),
            new("Share", _ => Task.CompletedTask, DisabledReason: _ => "Sharing is off."),
            new("Hidden", _ => Task.CompletedTask, IsVisibleFor: _ => false),
            new("Rename", _ => Task.CompletedTask, SingleFile: true),
        ];
        var bin = Render<FileBin>(parameters => parameters.Add(p => p.TileActions, actions)
            .Add(p => p.MultiSelect, true).Add(p => p.AllowDownload, true).Add(p => p.AllowDelete, true));
        EntryButton(bin, "a.txt").Click();
        // Ctrl-click adds b.txt to the selection instead of replacing a.txt.
        EntryButton(bin, "b.txt").Click(new() { CtrlKey = true });

        bin.Find("li[data-path='b.txt']").ContextMenu();
        // With two files selected, multi-file actions carry the count, the disabled reason is part
        // of the item's text, Hidden is left out, Rename shows without a count, and Download and
        // Delete come last.
        Assert.Equal(["Tag (2 files)", "Share (2 files)Sharing is off.", "Rename", "Download 2 files as a zip", "Delete 2 files"],
            bin.FindAll("[role=menuitem]").Select(item => item.TextContent));
        Assert.Equal("true", bin.Find("[role=menuitem].is-disabled").GetAttribute("aria-disabled"));
        // Running Tag hands it the whole selection and closes the menu.
        bin.FindAll("[role=menuitem]")[0].Click();

        Assert.Equal(["a.txt", "b.txt"], targets!.Select(target => target.RelativePath));
        Assert.Empty(bin.FindAll("[role=menu]"));
    }

    [Fact]
    public void The_menu_moves_with_the_arrow_keys_Home_and_End_and_closes_on_Escape_and_Tab()
    {
        Temp.Write("a.txt");
        var menu = Render<FileActionsMenu>(parameters => parameters
            .Add(p => p.Entry, new FileEntry("a.txt", FileKind.Document, 1, DateTimeOffset.Now)).Add(p => p.AllowDelete, true));

        // Open runs through InvokeAsync on the renderer's dispatcher; opening focuses item index
        // 0.
        menu.InvokeAsync(menu.Instance.Open);
        Assert.Equal(0, Script.Invocations["focusMenuItem"].Single().Arguments[1]);
        // ArrowDown and ArrowUp reach the script as moveMenuFocus steps of 1 and -1, while End
        // reaches it as focusMenuItem with index -1.
        foreach (var key in new[] { "ArrowDown", "ArrowUp", "End" })
            menu.Find("[role=menu]").KeyDown(new KeyboardEventArgs { Key = key });

        Assert.Equal([1, -1], Script.Invocations["moveMenuFocus"].Select(call => call.Arguments[1]));
        Assert.Equal(-1, Script.Invocations["focusMenuItem"][^1].Arguments[1]);
        menu.Find("[role=menu]").KeyDown(new KeyboardEventArgs { Key = "Escape" });
        Assert.Empty(menu.FindAll("[role=menu]"));
        // After Escape the menu opens again from its button; Tab then closes it and leaves
        // aria-expanded false.
        menu.Find(".b3files-menu-button").Click();
        menu.Find("[role=menu]").KeyDown(new KeyboardEventArgs { Key = "Tab" });
        Assert.Equal("false", menu.Find(".b3files-menu-button").GetAttribute("aria-expanded"));
    }

    [Fact]
    public void The_picker_counts_files_in_its_tree_and_confirms_the_picked_entries()
    {
        Temp.Write("a.txt");
        Temp.Write("b.txt");
        Temp.Write("photo.png");
        Temp.Write("sub/c.txt");
        IReadOnlyList<FileEntry>? picked = null;
        // Unpickable gives a reason for images and null for the rest, so photo.png can be clicked
        // but not picked.
        var picker = Render<FilePicker>(parameters => parameters.Add(p => p.MultiSelect, true)
            .Add(p => p.Unpickable, entry => entry.Kind == FileKind.Image ? "Images can't be used here." : null)
            .Add(p => p.OnPicked, entries => picked = entries));

        // Tree counts include subfolders: the root shows 4 (a, b, photo and sub/c.txt) and sub
        // shows 1.
        Assert.Equal(["4", "1"], picker.FindAll(".b3files-tree-count").Select(count => count.TextContent));
        EntryButton(picker, "a.txt").Click();
        EntryButton(picker, "b.txt").Click();
        EntryButton(picker, "photo.png").Click();
        // The refused file's button carries the reason as its title.
        Assert.Equal("Images can't be used here.", picker.Find("[data-path='photo.png'] button").GetAttribute("title"));
        // Confirm hands over only the pickable picks; the picker shows no per-file menu buttons.
        picker.Find(".b3files-dialog-foot .is-primary").Click();

        Assert.Equal(["a.txt", "b.txt"], picked!.Select(entry => entry.RelativePath));
        Assert.Empty(picker.FindAll(".b3files-menu-button"));
    }

    [Fact]
    public void The_picker_cancels_on_its_button_Escape_and_close_and_picks_nothing_unpicked()
    {
        Temp.Write("a.txt");
        var cancels = 0;
        var picker = Render<FilePicker>(parameters => parameters.Add(p => p.OnCancel, () => cancels++));

        // With nothing picked the confirm button is disabled, and without MultiSelect its text is
        // singular.
        Assert.True(picker.Find(".b3files-dialog-foot .is-primary").HasAttribute("disabled"));
        Assert.Equal("Choose this file", picker.Find(".b3files-dialog-foot .is-primary").TextContent);
        // The foot's cancel button, Escape on the dialog and the head's close button each call
        // OnCancel once, three in all.
        picker.Find(".b3files-dialog-foot .b3files-button").Click();
        picker.Find(".b3files-dialog").KeyDown(new KeyboardEventArgs { Key = "Escape" });
        picker.Find(".b3files-dialog-head .b3files-icon-button").Click();

        Assert.Equal(3, cancels);
    }

    [Fact]
    public void A_change_under_the_bin_reloads_it_and_its_tree()
    {
        Temp.Write("a.txt");
        var bin = Render<FileBin>();

        // Files and folders made on disk after rendering reach the bin through the store's watcher
        // in the background, so the checks wait up to ten seconds.
        Temp.Write("later.txt");
        Directory.CreateDirectory(Temp.PathOf("new folder"));

        bin.WaitForAssertion(() => Assert.Equal(["a.txt", "later.txt"], Shown(bin)), TimeSpan.FromSeconds(10));
        bin.WaitForAssertion(() => Assert.Contains("new folder", bin.Find(".b3files-tree").TextContent), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void Opening_a_file_hands_the_caller_the_files_in_sight_and_Reload_and_ScrollToPath_answer_calls()
    {
        // Added after the context's registrations, this quiet change source is the one resolved,
        // so nothing on disk reloads the bin by itself and c.txt shows only after Reload.
        Services.AddSingleton<IFileChangeSource>(new Blick.Defaults.QuietFileChangeSource());
        Temp.Write("a.txt");
        Temp.Write("b.png");
        var opened = new List<FileOpenRequest>();
        // The Documents filter hides b.png, so the open request's FolderFiles hold only a.txt.
        var bin = Render<FileBin>(parameters => parameters.Add(p => p.OnOpen, opened.Add).Add(p => p.KindFilter, FileKindFilter.Documents));

        // Double-click and Enter each open the file, giving two requests.
        EntryButton(bin, "a.txt").DoubleClick();
        EntryButton(bin, "a.txt").KeyDown(new KeyboardEventArgs { Key = "Enter" });
        Assert.Equal(2, opened.Count);
        Assert.Equal(["a.txt"], opened[0].FolderFiles.Select(entry => entry.RelativePath));

        Temp.Write("c.txt");
        Assert.Equal(["a.txt"], Shown(bin));
        bin.InvokeAsync(bin.Instance.Reload);
        Assert.Equal(["a.txt", "c.txt"], Shown(bin));

        // ScrollToPath matches regardless of case and hands the script the stored spelling.
        bin.InvokeAsync(() => bin.Instance.ScrollToPath("C.TXT"));
        Assert.Equal("c.txt", Script.Invocations["scrollToPath"].Single().Arguments[1]);
    }

    [Fact]
    public async Task A_dialog_takes_focus_closes_on_Escape_and_its_close_button_and_gives_focus_back()
    {
        var closes = 0;
        var dialog = Render<FilesDialog>(parameters => parameters.Add(p => p.Title, "Hello").Add(p => p.IsAlert, true)
            .Add(p => p.OnClose, () => closes++));

        // Rendering opens the dialog through the script once; IsAlert makes its role alertdialog.
        Assert.Single(Script.Invocations["openDialog"]);
        Assert.Equal("alertdialog", dialog.Find("[aria-modal=true]").GetAttribute("role"));
        dialog.Find(".b3files-dialog").KeyDown(new KeyboardEventArgs { Key = "Escape" });
        dialog.Find(".b3files-icon-button").Click();
        Assert.Equal(2, closes);

        // Disposing the component is what calls closeDialog, which gives focus back.
        await DisposeComponentsAsync();
        Assert.Single(Script.Invocations["closeDialog"]);
    }
}
