// Stand-in for Soltelin.Patternfly (not served): what the navigation link and the expandable navigation item share.
using Microsoft.AspNetCore.Components;

namespace Soltelin.Patternfly.Components.NavigationItem
{
    public abstract class NavigationItemBase : PatternflyComponentBase
    {
        /// <summary>Font Awesome icon name shown before the text.</summary>
        [Parameter] public string Icon { get; set; }

        protected string IconClass => string.IsNullOrEmpty(Icon) ? null : $"fas fa-fw fa-{Icon} pf-u-mr-sm";
    }
}
