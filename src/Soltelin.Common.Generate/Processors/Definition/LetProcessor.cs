/*
 * Handles <let>, which defines a page-local variable in the same way as a define element but reads
 * no scope attribute, so the result is always local. The value is taken from the value attribute,
 * the element's text or a file named by path. It is then expanded against the current defines and
 * typed.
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
    public class LetProcessor : BaseProcessor
    {
        public async override Task<Boolean> Handles(HTMLElement element)
        {
            return element.Name.Equals("let", StringComparison.CurrentCultureIgnoreCase);
        }

        public async override Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement = null)
        {
            string name = element.Attribute("name").Value;
            dynamic value = element.Attribute("value")?.Value ?? element.Value;
            string type = element.Attribute("type")?.Value ?? "string";
            string path = element.Attribute("path")?.Value;
            if(path != null)
            {
                path = ConsolidateVariablesHelper.ConsolidateString(path, pageContext.Defines);
                TraversablePath p = new TraversablePath(path);
                if(p.IsRelative)
                {
                    p = pageContext.Path.Relative(p);
                }
                // Loaded file text replaces any value or inner text already read.
                value = await context.Loader.Load(p);
            }

            value = ConsolidateVariablesHelper.ConsolidateString(value, pageContext.Defines);
            // "object" and "json" both parse the text as JSON, and "path" turns it into a path
            // relative to the current page. Any other type keeps the string.
            if(type == "object" || type == "json")
            {
                value = JsonConvert.DeserializeObject(value);
            }
            if(type == "path")
            {
                value = pageContext.Path.Relative(value);
            }
            pageContext.DefineLocal(name, value);
        }
    }
}
