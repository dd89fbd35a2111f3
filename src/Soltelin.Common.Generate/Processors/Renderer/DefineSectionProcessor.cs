/*
 * Captures a named section: the name attribute is consolidated against the defines, and a child
 * page context derived from the current one is registered under that name. The element's children
 * are then processed into that context with no target parent.
 */
using Soltelin.Common.Generate.HTML;
using System;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors.Renderer
{
    public class DefineSectionProcessor : BaseProcessor
    {
        public override async Task<bool> Handles(HTMLElement element)
        {
            return element.Name.Equals("defineSection", StringComparison.CurrentCultureIgnoreCase);
        }

        public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            string name = element.Attribute("name").Value;

            name = ConsolidateVariablesHelper.ConsolidateString(name, pageContext.Defines);

            PageContext sectionContext = new PageContext(pageContext, context);

            pageContext.AddToSection(name, sectionContext);
            await base.Process(context, sectionContext, element, null);
        }
    }
}
