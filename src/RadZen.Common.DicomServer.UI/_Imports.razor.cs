/*
 * A component whose render method adds nothing to the tree, so it displays nothing; the using
 * directives below apply only within this file.
 */
namespace RadZen.Common.DicomServer.UI;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using RadZen.Common.UI;
using RadZen.Common.DicomServer;

public class _Imports : ComponentBase
{
	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
	}
}
