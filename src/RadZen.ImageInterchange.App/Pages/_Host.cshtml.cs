/*
 * Razor page model whose GET handler does nothing beyond letting the request proceed.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace RadZen.ImageInterchange.App.Pages;

public class _HostModel : PageModel
{
    public void OnGet()
    {
    }
}
