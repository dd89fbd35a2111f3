// Stand-in for Soltelin.Patternfly (not served): what every component shares; unmatched attributes go onto the root element.
using Microsoft.AspNetCore.Components;

namespace Soltelin.Patternfly.Components
{
    public abstract class PatternflyComponentBase : ComponentBase
    {
        [Parameter] public string Class { get; set; }

        [Parameter] public RenderFragment ChildContent { get; set; }

        [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object> Attributes { get; set; }

        /// <summary>The given PatternFly classes plus Class and any class attribute; null (no attribute) when there is none.</summary>
        protected string Css(params string[] classes)
        {
            string css = string.Join(" ", classes.Append(Class).Append(Attributes?.GetValueOrDefault("class") as string).Where(c => !string.IsNullOrWhiteSpace(c)));
            return css.Length > 0 ? css : null;
        }

        protected static string Modifier(bool on, string modifier) => on ? modifier : null;
    }
}
