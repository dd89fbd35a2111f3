/*
 * Renders a basedOn or based-on element by loading another template and processing that template's
 * root into the current target parent. The path attribute has its variables consolidated from the
 * page defines and, if relative, is resolved against the current page's folder.
 */
using RadZen.Common.TemplateService.HTML;
using System;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Renderer;

public class BasedOnProcessor : IProcessor
{
    public async Task<bool> Handles(HTMLElement element)
    {
        return element.Name.Equals("basedOn", StringComparison.CurrentCultureIgnoreCase) || element.Name.Equals("based-on", StringComparison.CurrentCultureIgnoreCase);
    }

    public async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
    {
        var path = TraversablePath.From(ConsolidateVariablesHelper.ConsolidateString(element.Attribute("path").Value, pageContext.Defines));
        if (path.IsRelative)
        {
            path = pageContext.Path.Folder.Relative(path);
        }
        // The path is pushed before the load and popped only after the found processor finishes,
        // so it brackets all nested processing of the base template.
        pageContext.PushPath(path);
        var basedOnDocument = HTMLDocument.Parse(await context.Loader.Load(path));
        // The factory picks the processor from the loaded document's root element.
        var processor = await context.Factory.Find(basedOnDocument.Root);
        await processor.Process(context, pageContext, basedOnDocument.Root, targetParentElement);
        pageContext.PopPath();
    }
}
