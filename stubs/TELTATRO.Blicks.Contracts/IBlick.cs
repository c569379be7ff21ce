// Stand-in for the host application's plug-in contract, which no registry serves: only the members
// this Blick and its example host use.
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.Blicks.Contracts;

/// <summary>A plug-in the host loads: its services, its entries in the host's nav and its widgets.</summary>
public interface IBlick
{
    string Name { get; }
    string Group { get; }
    string Version { get; }
    void ConfigureServices(IServiceCollection services);
    IEnumerable<BlickNavItem> GetNavItems();
    IEnumerable<BlickWidget> GetWidgets();
}
