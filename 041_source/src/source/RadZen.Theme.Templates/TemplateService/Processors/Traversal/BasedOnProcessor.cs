/*
 * Handles basedOn elements by loading the named template and processing its root in place of the
 * element, under the same target parent, so the template's output lands where the basedOn element
 * stood.
 */
using RadZen.Common.TemplateService.HTML;
using RadZen.Common.TemplateService.Loaders;
using System;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Traversal
{
    public class BasedOnProcessor : IProcessor
    {
        public async Task<bool> Handles(HTMLElement element) => element.Name.Equals("basedOn", StringComparison.CurrentCultureIgnoreCase);

        public async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            string template;
            string path = element.Attribute("path").Value;
            // Unlike imports, variables come from the page's own definitions rather than the
            // globals.
            path = ConsolidateVariablesHelper.ConsolidateString(path, pageContext.Defines);

            TraversablePath traversablePath = TraversablePath.From(path);
            if (traversablePath.IsRelative)
            {
                // A relative path resolves against the folder of the page being processed.
                traversablePath = pageContext.Path.Folder.Relative(traversablePath);
            }
            template = await context.Loader.Load(traversablePath);
            try
            {
                pageContext.PushPath(traversablePath);

                HTMLDocument doc = HTMLDocument.Parse(template);
                await (await context.Factory.Find(doc.Root)).Process(context, pageContext, doc.Root, targetParentElement);

                pageContext.PopPath();
            }
            catch (System.Xml.XmlException ex)
            {
                // An XmlException from parsing or processing is rethrown as a plain Exception
                // whose message ends with the path as written after substitution, before relative
                // resolution.
                throw new Exception($"{ex.Message} processing {path}");
            }
        }
    }
}
