/*
 * Defines a page-local variable from a "let" element. The value comes from the "value" attribute
 * or the element's text, or is loaded from the "path" attribute. Defines in the page context are
 * substituted into it, and it is converted according to "type" (default "string"). Path loading,
 * substitution and conversion must run in that order before the result is stored with DefineLocal.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RadZen.Common.TemplateService.HTML;
using RadZen.Common.TemplateService.Models;
using RadZen.Common.TemplateService.Processors.Definition.Interfaces;

namespace RadZen.Common.TemplateService.Processors.Definition
{
    public class LetProcessor : BaseProcessor
    {
        public override async Task<bool> Handles(HTMLElement element)
        {
            return element.Name.Equals("let", StringComparison.CurrentCultureIgnoreCase);
        }

        public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            string name = element.Attribute("name").Value;
            // The "value" attribute wins over the element's inner text when both are present.
            dynamic value = element.Attribute("value")?.Value ?? element.Value;
            string type = element.Attribute("type")?.Value ?? "string";
            string path = element.Attribute("path")?.Value;

            if (path != null)
            {
                // Defines are expanded in the path first, so a path can be built from earlier let
                // values.
                path = ConsolidateVariablesHelper.ConsolidateString(path, pageContext.Defines);
                TraversablePath traversablePath = new TraversablePath(path);

                if (traversablePath.IsRelative)
                {
                    traversablePath = pageContext.Path.Relative(traversablePath);
                }

                // Loaded content replaces any inline value or text, so "path" takes precedence
                // over both.
                value = await context.Loader.Load(traversablePath);
            }

            // Substitution runs before conversion, so defines inside JSON text or a path string
            // are expanded before they are parsed or resolved.
            value = ConsolidateVariablesHelper.ConsolidateString(value, pageContext.Defines);

            if (type == "object" || type == "json")
            {
                value = JsonConvert.DeserializeObject(value);
            }

            if (type == "path")
            {
                // A "path" value is resolved against the current page's own path.
                value = pageContext.Path.Relative(value);
            }

            pageContext.DefineLocal(name, value);
        }
    }
}
