/*
 * Registers fallback file services: an unconfigured store for queries and for commands, a silent
 * change source and a policy by owner kind. TryAdd keeps any earlier registration, so a host that
 * registers its own store first keeps it.
 */
using TELTATRO.FilesContext.Blick.Defaults;
using TELTATRO.FilesContext.Core.Policies;
using TELTATRO.FilesContext.Core.Stores;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace TELTATRO.FilesContext.Blick;

public static class FilesComponentsRegistration {
    public static IServiceCollection AddFilesComponents(this IServiceCollection services) {
        services.TryAddSingleton<IFileQueries, UnconfiguredFileStore>();
        services.TryAddSingleton<IFileCommands, UnconfiguredFileStore>();
        services.TryAddSingleton<IFileChangeSource, QuietFileChangeSource>();
        services.TryAddSingleton<IFilePolicySource>(_ => new FilePolicyByOwnerKind());
        return services;
    }
}
