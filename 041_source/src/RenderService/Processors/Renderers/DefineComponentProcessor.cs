/*
 * Registers the element's children as a component under the tag attribute's name instead of
 * rendering them.
 */
using RadZen.Common.TemplateService.HTML;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Renderer;
public class DefineComponentProcessor : BaseProcessor
{
    public override async Task<bool> Handles(HTMLElement element)
    {
        return element.Name.Equals("defineComponent", System.StringComparison.CurrentCultureIgnoreCase) || element.Name.Equals("define-component", System.StringComparison.CurrentCultureIgnoreCase);
    }

    public override async Task Process(ProcessorContext context, PageContext pageContent, HTMLElement element, HTMLElement targetParentElement)
    {
        var componentName = element.Attribute("tag").Value;
        var componentPage = new PageContext(pageContent.Path, context);
        // The component is registered first, and its PageContext, which shares the current path,
        // then receives each child through Append with a null parent and false.
        pageContent.AddToComponents(componentName, componentPage);
        foreach (var el in element.Elements())
        {
            componentPage.Append(el, null, false);
        }
    }
}
