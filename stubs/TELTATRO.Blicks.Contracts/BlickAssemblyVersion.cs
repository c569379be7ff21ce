// Stand-in for the host application's plug-in contract, which no registry serves.
using System.Reflection;

namespace TELTATRO.Blicks.Contracts;

public static class BlickAssemblyVersion
{
    /// <summary>The informational version without its "+build" suffix, which says nothing to a person.</summary>
    public static string Of(Assembly assembly)
    {
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? "";
        var plus = version.IndexOf('+');
        return plus < 0 ? version : version[..plus];
    }
}
