using Soltelin.Common.Generate.HTML;
using System;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors.Renderer
{
    public class DefineComponentProcessor : BaseProcessor
    {
        public override async Task<bool> Handles(HTMLElement element)
        {
            return element.Name.Equals("defineComponent", StringComparison.CurrentCultureIgnoreCase) || element.Name.Equals("define-component", StringComparison.CurrentCultureIgnoreCase);
        }

        public override async Task Process(ProcessorContext context, PageContext pageContent, HTMLElement element, HTMLElement targetParentElement)
        {
            string tag = element.Attribute("tag").Value;
            PageContext pageContext = new PageContext(pageContent.Path, context);
            pageContent.AddToComponents(tag, pageContext);

            foreach (HTMLElement childElement in element.Elements())
            {
                pageContext.Append(childElement, (HTMLElement)null, false);
            }
        }
    }
}
