/*
 * Declares an empty Razor component class with no added members or behavior.
 */
namespace RadZen.Common.Storage.UI
{
    public class _Imports : Microsoft.AspNetCore.Components.ComponentBase
    {
    }
}
