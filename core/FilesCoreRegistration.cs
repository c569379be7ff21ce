using TELTATRO.FilesContext.Core.Stores;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.FilesContext.Core;

public static class FilesCoreRegistration {
    /// <summary>
    /// Plain registrations, not TryAdd, so they win over the Blick's fallbacks. One store answers
    /// both reads and changes, so what one changes the other sees.
    /// </summary>
    public static IServiceCollection AddFolderFileStore(this IServiceCollection services, string folder,
        string? urlBase = null) {
        var store = new FolderFileStore(folder, urlBase);
        services.AddSingleton<IFileQueries>(store);
        services.AddSingleton<IFileCommands>(store);
        services.AddSingleton<IFileChangeSource>(_ => new FolderChangeSource(folder));
        return services;
    }
}
