/*
 * Handles import elements by loading another template file and running its root element through
 * the current factory within the same page context. The path attribute gets variables filled in
 * from the global definitions, and a relative path resolves against the current page's folder.
 */
using RadZen.Common.TemplateService.HTML;
using RadZen.Common.TemplateService.Loaders;
using System;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Traversal
{
    public class ImportProcessor : IProcessor
    {
        public async Task<bool> Handles(HTMLElement element) => element.Name.Equals("import", StringComparison.CurrentCultureIgnoreCase);

        public async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            string path = element.Attribute("path").Value;
            path = ConsolidateVariablesHelper.ConsolidateString(path, context.Defines);

            TraversablePath traversablePath = TraversablePath.From(path);
            if (traversablePath.IsRelative)
            {
                traversablePath = pageContext.Path.Folder.Relative(traversablePath);
            }

            HTMLDocument doc = HTMLDocument.Parse(await context.Loader.Load(traversablePath));
            // The loaded file's path is pushed only while its root is processed and is popped
            // afterwards.
            pageContext.PushPath(traversablePath);
            // The imported root is dispatched without a target parent element, so where its output
            // goes is up to the processor the active factory picks for it.
            await (await context.Factory.Find(doc.Root)).Process(context, pageContext, doc.Root);
            pageContext.PopPath();
        }
    }
}
