using TELTATRO.FilesContext.Blick;
using TELTATRO.FilesContext.Blick.Components;
using TELTATRO.FilesContext.Core;
using AngleSharp.Dom;
using Microsoft.AspNetCore.Components;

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

    /// <summary>Opens a file's menu and chooses the item whose text starts with label.</summary>
    protected static void ChooseFromMenu<T>(IRenderedComponent<T> cut, string path, string label) where T : IComponent
    {
        cut.Find($"[data-path='{path}'] .b3files-menu-button").Click();
        cut.FindAll("[role=menuitem]").First(item => item.TextContent.StartsWith(label)).Click();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Temp.Dispose();
    }
}
