/*
 * Handles <resource path="...">, which only registers a file with the processor context and adds
 * nothing to the output. The path may contain variables and, when relative, is resolved against
 * the current page.
 */
using System;
using Newtonsoft.Json;
using System.IO;
using System.Threading.Tasks;
using Soltelin.Common.Generate.Extensions;
using Soltelin.Common.Helpers;
using Soltelin.Common.Generate.HTML;

namespace Soltelin.Common.Generate.Processors.Definition
{
    public class ResourceProcessor : BaseProcessor
    {
        public async override Task<Boolean> Handles(HTMLElement element)
        {
            return element.Name.Equals("resource", StringComparison.CurrentCultureIgnoreCase);
        }

        public async override Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement = null)
        {
            string path = element.Attribute("path")?.Value;
            // Without a path attribute the element has no effect.
            if(path != null)
            {
                path = ConsolidateVariablesHelper.ConsolidateString(path, pageContext.Defines);
                TraversablePath p = new TraversablePath(path);
                if(p.IsRelative)
                {
                    p = pageContext.Path.Relative(p);
                }
                context.AddResource(p);
            }
        }
    }
}
