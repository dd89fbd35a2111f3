// Stand-in for Soltelin.Patternfly (not served): what a tab tells its tab strip.
namespace Soltelin.Patternfly.Components.TabStrip.Models
{
    public record TabModel(string TabId, string Title, bool Hidden);
}
