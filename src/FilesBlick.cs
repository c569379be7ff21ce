/*
 * Describes the Files module to its host: its name and group, a version read from its own
 * assembly, one nav item for the files route, and three widget components. Service setup is handed
 * to AddFilesComponents.
 */
using TELTATRO.Blicks.Contracts;
using TELTATRO.FilesContext.Blick.Components;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.FilesContext.Blick;

public sealed class FilesBlick : IBlick {
    /// <summary>
    /// The nav item points at this route, which is the same path as FilesPage's first Route
    /// attribute.
    /// </summary>
    public const string FilesRoute = "/files";

    public string Name => "Files";
    public string Group => "TELTATRO";
    public string Version => BlickAssemblyVersion.Of(GetType().Assembly);

    public void ConfigureServices(IServiceCollection services) =>
        services.AddFilesComponents();

    public IEnumerable<BlickNavItem> GetNavItems() => [
        new BlickNavItem("Files", FilesRoute),
    ];

    public IEnumerable<BlickWidget> GetWidgets() => [
        new BlickWidget("FileBin", typeof(FileBin)),
        new BlickWidget("FilePicker", typeof(FilePicker)),
        new BlickWidget("FileDropzone", typeof(FileDropzone)),
    ];
}
