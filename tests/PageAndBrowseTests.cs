/*
 * Checks FilesBlick's service registration and plug-in details on a plain ServiceCollection, then
 * renders FilesPage and FileBin over the temporary store. The page tests cover opening a folder by
 * its Folder parameter, the crumbs, addresses outside the store and folders that are gone; the bin
 * tests cover tree navigation, kind chips, sorting, the list view, empty messages and a Gif thumb.
 * The last test selects across folders and awaits each event, since every pick starts a preview
 * load in the background.
 */
using System.Reflection;
using TELTATRO.Blicks.Contracts;
using TELTATRO.FilesContext.Blick;
using TELTATRO.FilesContext.Blick.Components;
using TELTATRO.FilesContext.Blick.Defaults;
using TELTATRO.FilesContext.Blick.Pages;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.FilesContext.Tests;

public class PageAndBrowseTests : BlickContext
{
    [Fact]
    public void FilesBlick_adds_fallbacks_behind_a_hosts_store_and_offers_its_page_and_widgets()
    {
        var blick = new FilesBlick();
        var services = new ServiceCollection();
        var hostStore = new FolderFileStore(Temp.Root);
        services.AddSingleton<IFileQueries>(hostStore);
        // The host's store is registered first; ConfigureServices must keep it and fill only the
        // services still missing with fallbacks.
        blick.ConfigureServices(services);
        using var provider = services.BuildServiceProvider();

        Assert.Same(hostStore, provider.GetRequiredService<IFileQueries>());
        Assert.IsType<UnconfiguredFileStore>(provider.GetRequiredService<IFileCommands>());
        Assert.IsType<QuietFileChangeSource>(provider.GetRequiredService<IFileChangeSource>());
        var nav = Assert.Single(blick.GetNavItems());
        Assert.Equal(new BlickNavItem("Files", "/files"), nav);
        // The nav link must equal one of FilesPage's route templates, so it reaches the page.
        Assert.Contains(nav.Href, typeof(FilesPage).GetCustomAttributes<RouteAttribute>().Select(route => route.Template));
        Assert.Equal([typeof(FileBin), typeof(FilePicker), typeof(FileDropzone)],
            blick.GetWidgets().Select(widget => widget.ComponentType));
        Assert.Equal(("Files", "TELTATRO"), (blick.Name, blick.Group));
        // The version must be three dot-separated numbers, may carry a suffix and must have no '+'
        // part.
        Assert.Matches(@"^\d+\.\d+\.\d+[^+]*$", blick.Version);
    }

    [Fact]
    public void FilesPage_shows_crumbs_down_to_the_open_folder_and_the_bin_beside_the_preview()
    {
        Temp.Write("reports/2024/q1.txt");
        Temp.Write("reports/2024/late/q4.txt");

        // Opening a nested folder shows only its own files, not those in its subfolder late.
        var page = Render<FilesPage>(parameters => parameters.Add(p => p.Folder, "reports/2024"));
        Assert.Equal(["q1.txt"], Shown(page));
        page.Find(".b3files-preview");
        page.FindAll(".b3files-tree-item").Single(item => item.TextContent == "late").Click();

        // Crumbs run from All files down to the folder chosen in the tree, and each links relative
        // to files/.
        Assert.Equal(["All files", "reports", "2024", "late"], page.FindAll(".b3files-crumbs li").Select(li => li.TextContent));
        Assert.Equal("files/reports/2024", page.Find(".b3files-crumbs a[href$='2024']").GetAttribute("href"));
        Assert.Equal(["q4.txt"], Shown(page));
    }

    [Fact]
    public void FilesPage_warns_of_an_address_outside_the_store_and_of_a_folder_that_is_gone()
    {
        // The escaped dots still count: once unescaped the path climbs above the store, and the
        // page shows a warning in place of the bin.
        var outside = Render<FilesPage>(parameters => parameters.Add(p => p.Folder, "a/%2E%2E/%2E%2E/etc"));
        Assert.Contains("That folder address is not valid", outside.Markup);
        Assert.Empty(outside.FindAll(".b3files-bin"));

        var gone = Render<FilesPage>(parameters => parameters.Add(p => p.Folder, "gone"));
        Assert.Contains("This folder doesn't exist.", gone.Markup);
        // A missing folder offers a link back to the root.
        Assert.Equal("Show all files", gone.Find(".b3files-empty-actions a[href='files']").TextContent);
    }

    [Fact]
    public void Picking_a_folder_in_the_tree_shows_its_files_and_tells_the_caller()
    {
        Temp.Write("top.txt");
        Temp.Write("pics/b.png");
        string? reported = null;

        var bin = Render<FileBin>(parameters => parameters
            .Add(p => p.CurrentFolderChanged, folder => reported = folder));
        Assert.Equal(["top.txt"], Shown(bin));
        bin.FindAll(".b3files-tree-item").Single(item => item.TextContent == "pics").Click();

        Assert.Equal("pics", reported);
        Assert.Equal(["b.png"], Shown(bin));
        // The chosen tree item is marked with aria-current.
        Assert.Equal("true", bin.Find(".b3files-tree-item[aria-current]").GetAttribute("aria-current"));
    }

    [Fact]
    public void Kind_chips_sort_and_view_change_what_the_bin_shows()
    {
        // Contents of 4, 2 and 3 bytes fix the size order; the names test how numbers in names
        // sort.
        Temp.Write("File 10.txt", "1234");
        Temp.Write("File 2.png", "12");
        Temp.Write("clip.mp4", "123");
        var bin = Render<FileBin>();
        // The default order is by name, ignoring case and comparing numbers by value, so "File 2"
        // comes before "File 10".
        Assert.Equal(["clip.mp4", "File 2.png", "File 10.txt"], Shown(bin));

        // Largest sorts by size, biggest first: 4, 3, then 2 bytes.
        bin.Find(".b3files-select").Change("Largest");
        Assert.Equal(["File 10.txt", "clip.mp4", "File 2.png"], Shown(bin));

        // A chip keeps one kind only; Audio finds nothing here, so the empty message names the
        // kind and its link button clears the filter, bringing back all three files.
        bin.FindAll(".b3files-chip").Single(chip => chip.TextContent == "Images").Click();
        Assert.Equal(["File 2.png"], Shown(bin));
        bin.FindAll(".b3files-chip").Single(chip => chip.TextContent == "Audio").Click();
        Assert.Contains("No audio in this folder.", bin.Markup);
        bin.Find(".b3files-empty .b3files-link-button").Click();
        Assert.Equal(3, Shown(bin).Length);

        // The List view shows a table with one row per file.
        bin.FindAll(".b3files-segment").Single(button => button.TextContent == "List").Click();
        Assert.Equal(3, bin.FindAll("tbody tr").Count);
    }

    [Fact]
    public void A_Gif_thumb_that_the_store_serves_plays_muted_and_loops()
    {
        // Added last, this store with a URL base is the one resolved, so the thumb can point at
        // the file's URL.
        Services.AddSingleton<IFileQueries>(new FolderFileStore(Temp.Root, "store"));
        var thumb = Render<FileThumb>(parameters => parameters
            .Add(p => p.Entry, new FileEntry("clip.gif", FileKind.Gif, 3, DateTimeOffset.Now)));

        // A Gif plays as an autoplaying, looping video, muted on load start through an inline
        // handler.
        var video = thumb.Find("video");
        Assert.Equal("store/clip.gif", video.GetAttribute("src"));
        Assert.True(video.HasAttribute("autoplay") && video.HasAttribute("loop"));
        Assert.Equal("this.muted = true", video.GetAttribute("onloadstart"));
    }

    [Fact]
    public void An_empty_folder_says_so_in_the_callers_words_or_its_own()
    {
        Directory.CreateDirectory(Temp.PathOf("empty"));
        // With uploads allowed, the empty message also points at Upload files.
        var bin = Render<FileBin>(parameters => parameters.Add(p => p.Folder, "empty").Add(p => p.AllowUpload, true));
        Assert.Contains("This folder is empty", bin.Markup);
        Assert.Contains("Choose Upload files", bin.Markup);

        // EmptyText replaces the default message.
        bin.Render(parameters => parameters.Add(p => p.EmptyText, "Nothing yet."));
        Assert.Contains("Nothing yet.", bin.Markup);
    }

    [Fact]
    public async Task Ctrl_click_selects_several_and_the_page_previews_the_newest_pick()
    {
        Temp.Write("a.txt", "alpha");
        Temp.Write("b.txt", "beta");
        Temp.Write("sub/c.txt");
        var page = Render<FilesPage>();

        // Each pick loads its preview in the background, so every event is awaited: one that
        // queues behind that load has still run before the next line looks.
        await EntryButton(page, "a.txt").ClickAsync(new());
        // The preview follows the newest pick, so it shows b.txt's text.
        await EntryButton(page, "b.txt").ClickAsync(new() { CtrlKey = true });
        Assert.Equal("2 selected", page.Find(".b3files-selection-summary").TextContent);
        page.WaitForAssertion(() => Assert.Equal("beta", page.Find(".b3files-preview-text").TextContent));

        // Unticking a.txt's checkbox drops it from the selection, leaving one.
        await page.Find("[data-path='a.txt'] input[type=checkbox]").ChangeAsync(false);
        Assert.Equal("1 selected", page.Find(".b3files-selection-summary").TextContent);
        await page.FindAll(".b3files-tree-item").Single(item => item.TextContent == "sub").ClickAsync(new());
        // Meta-click also adds, and the selection outlasts a folder change, so the summary counts
        // one file outside the folder shown.
        await EntryButton(page, "sub/c.txt").ClickAsync(new() { MetaKey = true });
        Assert.Equal("2 selected (1 in other folders)", page.Find(".b3files-selection-summary").TextContent);

        // Clear selection empties it, and the summary goes away.
        await page.FindAll(".b3files-link-button").Single(button => button.TextContent == "Clear selection").ClickAsync(new());
        Assert.Empty(page.FindAll(".b3files-selection-summary"));
    }
}
