/*
 * Registers a reusable component under the tag attribute instead of rendering anything: a new page
 * context that shares the current path collects the element's children.
 */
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

        public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            string tag = element.Attribute("tag").Value;
            PageContext componentContext = new PageContext(pageContext.Path, context);
            pageContext.AddToComponents(tag, componentContext);

            foreach (HTMLElement childElement in element.Elements())
            {
                // Children are appended with no target parent and a false flag rather than
                // processed, so nothing reaches the current page output.
                componentContext.Append(childElement, null, false);
            }
        }
    }
}
