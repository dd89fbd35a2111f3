/*
 * Empty Blazor component class declared in the identity UI namespace.
 */
namespace RadZen.Identity.UI
{
    public class _Imports : Microsoft.AspNetCore.Components.ComponentBase
    {
    }
}
