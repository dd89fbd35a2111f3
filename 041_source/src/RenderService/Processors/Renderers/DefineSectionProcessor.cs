/*
 * Captures a named section. The name attribute is consolidated against the defines and keys a new
 * PageContext built from the current one. The element is then processed into that context with a
 * null target parent rather than into the current output parent.
 */
using RadZen.Common.TemplateService.HTML;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Renderer;
public class DefineSectionProcessor : BaseProcessor
{
    public override async Task<bool> Handles(HTMLElement element)
    {
        return element.Name.Equals("defineSection", System.StringComparison.CurrentCultureIgnoreCase);
    }

    public override async Task Process(ProcessorContext context, PageContext pageContent, HTMLElement element, HTMLElement targetParentElement)
    {
        var sectionName = element.Attribute("name").Value;
        sectionName = ConsolidateVariablesHelper.ConsolidateString(sectionName, pageContent.Defines);
        var sectionPage = new PageContext(pageContent, context);
        pageContent.AddToSection(sectionName, sectionPage);
        await base.Process(context, sectionPage, element, null);
    }
}
