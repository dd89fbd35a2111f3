/*
 * Page at /viewlogs, open only to signed-in users. It shows the log file viewer when the log-file
 * access policy is met and a not-authorized message otherwise.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using RadZen.Common.LogViewer.UI.Components.LogFileViewer;
using RadZen.Common.UI.Components;

namespace RadZen.ImageInterchange.App.Pages;

[Authorize]
[Route("/viewlogs")]
public class ViewLogs : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthorizeView>(0);
        // This must match a registered policy name exactly, so renaming the policy means changing
        // this string as well.
        builder.AddAttribute(1, "Policy", "LogFileAccessPolicy");
        builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(state => content =>
        {
            content.OpenComponent<LogFileViewer>(0);
            content.CloseComponent();
        }));
        builder.AddAttribute(3, "NotAuthorized", (RenderFragment<AuthenticationState>)(state => content =>
        {
            content.OpenComponent<NotAuthorizedMessage>(0);
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
