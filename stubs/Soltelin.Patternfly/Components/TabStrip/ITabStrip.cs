// Stand-in for Soltelin.Patternfly (not served): the tab strip as its tabs see it.
using Soltelin.Patternfly.Components.TabStrip.Models;

namespace Soltelin.Patternfly.Components.TabStrip
{
    public interface ITabStrip
    {
        string ActiveTabId { get; }

        void Update(TabModel tab);

        void Remove(string tabId);
    }
}
