/*
 * Runs FileBin with no store registered and with a store whose folder, drive, is not there yet,
 * checking each message and the Try again buttons that recover once the folder or a valid address
 * exists.
 */
using TELTATRO.FilesContext.Blick.Components;

namespace TELTATRO.FilesContext.Tests;

public class NoStoreTests() : BlickContext(withStore: false)
{
    [Fact]
    public void Without_a_store_the_bin_asks_for_a_folder_first()
    {
        var bin = Render<FileBin>();
        Assert.Contains("Choose a folder first", bin.Markup);
        Assert.Empty(bin.FindAll(".b3files-tree"));
    }
}

public class StoreStateTests() : BlickContext(storeFolder: "drive")
{
    [Fact]
    public void A_store_folder_that_is_not_there_says_so_and_Try_again_finds_it_once_it_is()
    {
        var bin = Render<FileBin>();
        Assert.Contains("The folder is not available right now", bin.Markup);

        // Writing the file creates drive; Try again then lists it and brings back the tree.
        Temp.Write("drive/back.txt");
        bin.Find(".b3files-empty-actions .b3files-button").Click();

        Assert.Equal(["back.txt"], Shown(bin));
        bin.Find(".b3files-tree");
    }

    [Fact]
    public void A_listing_that_fails_shows_the_callout_with_Try_again()
    {
        Temp.Write("drive/a.txt");
        // An address that climbs out of the store fails the listing; rendering again with the root
        // clears the callout and lists a.txt.
        var bin = Render<FileBin>(parameters => parameters.Add(p => p.Folder, "../elsewhere"));

        Assert.Contains("the folder address is not valid", bin.Find(".b3files-callout").TextContent);
        Assert.Equal("Try again", bin.Find(".b3files-callout .b3files-button").TextContent);
        bin.Render(parameters => parameters.Add(p => p.Folder, ""));
        Assert.Equal(["a.txt"], Shown(bin));
    }
}
