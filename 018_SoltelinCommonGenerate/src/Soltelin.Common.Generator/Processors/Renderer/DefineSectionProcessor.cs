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

        public override async Task Process(ProcessorContext context, PageContext pageContent, HTMLElement element, HTMLElement targetParentElement)
        {
            string name = element.Attribute("name").Value;

            name = ConsolidateVariablesHelper.ConsolidateString(name, pageContent.Defines);

            PageContext pageContext = new PageContext(pageContent, context);

            pageContent.AddToSection(name, pageContext);
            await base.Process(context, pageContext, element, null);
        }
    }
}
