using TELTATRO.FilesContext.Blick;
using TELTATRO.FilesContext.Blick.Components;
using TELTATRO.FilesContext.Core;
using AngleSharp.Dom;
using Microsoft.AspNetCore.Components;

// One test at a time: the store's watcher and the previews work in the background, and parallel
// tests waiting on the renderer would starve the thread pool they need.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELTATRO.FilesContext.Tests;

/// <summary>
/// The Blick as a host joins it: a FolderFileStore on a temporary folder registered first, then
/// FilesBlick's own fallbacks, with the browser script's calls answered loosely and recorded.
/// </summary>
public abstract class BlickContext : BunitContext
{
    protected readonly TempStore Temp = new();
    protected readonly BunitJSModuleInterop Script;

    /// <param name="storeFolder">The store's folder, inside the temporary one; "" is that folder itself.</param>
    protected BlickContext(bool withStore = true, string storeFolder = "")
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Script = JSInterop.SetupModule(FilesScript.ModulePath);
        if (withStore) Services.AddFolderFileStore(Temp.PathOf(storeFolder));
        new FilesBlick().ConfigureServices(Services);
    }

    /// <summary>The button of the tile or row that shows path.</summary>
    protected static IElement EntryButton<T>(IRenderedComponent<T> cut, string path) where T : IComponent =>
        cut.Find($"[data-path='{path}'] button");

    /// <summary>The names the bin shows, in their order.</summary>
    protected static string[] Shown<T>(IRenderedComponent<T> cut) where T : IComponent =>
        cut.FindAll(".b3files-tile-name, .b3files-row-name").Select(name => name.TextContent).ToArray();

    /// <summary>
    /// Opens a file's menu and chooses the item whose text starts with label, awaiting each click, as
    /// one may queue behind the store's work in the background.
    /// </summary>
    protected static async Task ChooseFromMenu<T>(IRenderedComponent<T> cut, string path, string label) where T : IComponent
    {
        await cut.Find($"[data-path='{path}'] .b3files-menu-button").ClickAsync(new());
        await cut.FindAll("[role=menuitem]").First(item => item.TextContent.StartsWith(label)).ClickAsync(new());
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Temp.Dispose();
    }
}
