/*
 * Registers the resource named by a resource element's path attribute with the processor context.
 * The path is first passed through ConsolidateString with the page defines, and a relative result
 * is resolved against the current page path.
 */
using RadZen.Common.TemplateService.HTML;
using System;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Definition
{
    public class ResourceProcessor : BaseProcessor
    {
        public override async Task<bool> Handles(HTMLElement element)
        {
            return element.Name.Equals("resource", StringComparison.CurrentCultureIgnoreCase);
        }

        public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            var path = element.Attribute("path")?.Value;
            // An element without a path attribute registers nothing.
            if(path != null)
            {
                path = ConsolidateVariablesHelper.ConsolidateString(path, pageContext.Defines); // Contains relative path
                var newPath = new TraversablePath(path);

                // Absolute paths are added as written.
                if(newPath.IsRelative == true)
                {
                    newPath = pageContext.Path.Relative(newPath);
                }

                context.AddResource(newPath);
            }
        }
    }
}
