/*
 * Renders another template in place of this element: the path attribute names a file, whose parsed
 * root goes through the factory to whichever processor handles it, and that processor writes into
 * the current target parent.
 */
using Soltelin.Common.Generate.HTML;
using System;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors.Renderer
{
    public class BasedOnProcessor : IProcessor
    {
        public async Task<bool> Handles(HTMLElement element)
        {
            return element.Name.Equals("basedOn", StringComparison.CurrentCultureIgnoreCase) || element.Name.Equals("based-on", StringComparison.CurrentCultureIgnoreCase);
        }

        public async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            TraversablePath path = TraversablePath.From(ConsolidateVariablesHelper.ConsolidateString(element.Attribute("path").Value, pageContext.Defines));

            // Relative paths are resolved against the folder of the current page path.
            if (path.IsRelative)
                path = pageContext.Path.Folder.Relative(path);

            // The loaded path is pushed before the nested template is loaded and processed, and
            // popped once that processing completes.
            pageContext.PushPath(path);

            string basedOnContent = await context.Loader.Load(path);

            HTMLDocument basedOnDocument = HTMLDocument.Parse(basedOnContent);

            var processor = await context.Factory.Find(basedOnDocument.Root);

            await processor.Process(context, pageContext, basedOnDocument.Root, targetParentElement);

            pageContext.PopPath();
        }
    }
}
