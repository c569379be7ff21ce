/*
 * Gathers the shared component namespaces as using directives; Execute is empty and does nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
namespace TELTATRO.FilesContext.Blick;

public class _Imports {
    protected void Execute()
    {
    }
}
