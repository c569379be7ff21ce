// The host's part, in short: a store when Files:Folder is set, then the Blick's own fallbacks,
// its page routed and its nav item and widgets shown.
using Microsoft.Extensions.FileProviders;
using TELTATRO.Blicks.Contracts;
using TELTATRO.FilesContext.Blick;
using TELTATRO.FilesContext.Core;
using TELTATRO.FilesContext.Example.Components;

var builder = WebApplication.CreateBuilder(args);
// Serves the Blick's _content/ files straight from the build, in any environment.
builder.WebHost.UseStaticWebAssets();

var folder = builder.Configuration["Files:Folder"];
if (!string.IsNullOrEmpty(folder))
    builder.Services.AddFolderFileStore(folder, "store");

var blick = new FilesBlick();
builder.Services.AddSingleton<IBlick>(blick);
blick.ConfigureServices(builder.Services);
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();
// The folder itself, read-only, so URLFor's addresses give thumbnails and previews.
if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
        RequestPath = "/store",
    });
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(FilesBlick).Assembly);
app.Run();
