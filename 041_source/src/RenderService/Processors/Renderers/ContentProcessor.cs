/*
 * Handles only a parentless element named content, ignoring case; processing is left to
 * BaseProcessor's Process.
 */
using RadZen.Common.TemplateService.Evaluator.Parser;
using RadZen.Common.TemplateService.HTML;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Renderer;

public class ContentProcessor : BaseProcessor
{
    public override async Task<bool> Handles(HTMLElement element)
    {
        return element.Parent == null && element.Name.Equals("content", System.StringComparison.CurrentCultureIgnoreCase);
    }
}
