using System;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors.Traversal
{
    public class BasedOnProcessor : IProcessor
    {
        public async Task<bool> Handles(HTML.HTMLElement element)
        {
            return element.Name.Equals("basedOn", StringComparison.CurrentCultureIgnoreCase);
        }

        public async Task Process(ProcessorContext context, PageContext pageContext, HTML.HTMLElement element, HTML.HTMLElement targetParentElement)
        {
            String rawPath = element.Attribute("path").Value;
            rawPath = ConsolidateVariablesHelper.ConsolidateString(rawPath, pageContext.Defines);
            var path = TraversablePath.From(rawPath);
            if (path.IsRelative) { path = pageContext.Path.Folder.Relative(path); }
            var source = await context.Loader.Load(path);
            try
            {
                pageContext.PushPath(path);
                var doc = HTML.HTMLDocument.Parse(source);
                var processor = await context.Factory.Find(doc.Root);
                await processor.Process(context, pageContext, doc.Root, targetParentElement);
                pageContext.PopPath();
            }
            catch (System.Xml.XmlException xmlx)
            {
                throw new Exception(xmlx.Message + " processing " + rawPath);
            }
        }
    }

    public class ImportProcessor : IProcessor
    {
        public async Task<bool> Handles(HTML.HTMLElement element)
        {
            return element.Name.Equals("import", StringComparison.CurrentCultureIgnoreCase);
        }

        public async Task Process(ProcessorContext context, PageContext pageContext, HTML.HTMLElement element, HTML.HTMLElement targetParentElement)
        {
            String rawPath = element.Attribute("path").Value;
            rawPath = ConsolidateVariablesHelper.ConsolidateString(rawPath, context.Defines);
            var path = TraversablePath.From(rawPath);
            if (path.IsRelative) { path = pageContext.Path.Folder.Relative(path); }
            var source = await context.Loader.Load(path);
            var doc = HTML.HTMLDocument.Parse(source);
            pageContext.PushPath(path);
            var processor = await context.Factory.Find(doc.Root);
            await processor.Process(context, pageContext, doc.Root);
            pageContext.PopPath();
        }
    }
}
