/*
 * Turns HTML templates into processed pages by running each one through three passes: defines,
 * then transform, then consolidate. Pages come from an in-memory document, from a single file, or
 * from every ".page.html" file found under a folder through the loader. The first two passes run
 * page by page on the document root, each with its own processor factory held on the shared
 * ProcessorContext. Only after every page is registered does the consolidate pass run over each
 * page's content, so consolidation can see all pages.
 */
using RadZen.Common.TemplateService.Evaluator;
using RadZen.Common.TemplateService.HTML;
using RadZen.Common.TemplateService.Loaders;
using RadZen.Common.TemplateService.Processors.Traversal;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors
{
    public class ProcessorEngine
    {

        public ProcessorEngine()
        {
        }

        /// <summary>
        /// A given processDocument wins: the loader is then not used to read pages, and path has no
        /// effect.
        /// </summary>
        public async Task<ProcessorContext> Process(ILoader loader, IDictionary<string, object> defines = null, TraversablePath path = null, HTMLDocument processDocument = null)
        {
            if (path == null) { path = TraversablePath.RootPath; }

            IDictionary<TraversablePath, HTMLDocument> pages = new Dictionary<TraversablePath, HTMLDocument>();

            if(processDocument != null)
            {
                pages[TraversablePath.From("index.page.html")] = processDocument;
            } else
            {
                // A path ending in ".html" loads just that file; any other path is searched as a
                // folder for names ending in ".page.html".
                if (path.EndsWith(".html"))
                {
                    pages[path] = HTMLDocument.Parse(await loader.Load(path));
                }
                else
                {
                    foreach (TraversablePath page in await loader.Find(path, "^(?:.*/){0,1}.*[.]page[.]html$"))
                    {
                        try
                        {
                            pages[page] = HTMLDocument.Parse(await loader.Load(page));
                        }
                        catch (Exception ex)
                        {
                            // The page path becomes the exception message, so a failure names the
                            // page that could not be loaded or parsed.
                            throw new Exception(page.ToString(), ex);
                        }
                    }
                }
            }

            ProcessorContext context = new ProcessorContext(this, loader);

            if (defines != null)
            {
                foreach (var item in defines)
                {
                    context.Defines.Add(item);
                }
            }

            PageContext pageContext;

            foreach (TraversablePath pageKey in pages.Keys)
            {
                // A new factory is set before each pass, so the root processor found for each page
                // belongs to that pass.
                context.Factory = new DefinesProcessorFactory();

                pageContext = new PageContext(pageKey, context);
                HTMLDocument document = pages[pageKey];

                await (await context.Factory.Find(document.Root)).Process(context, pageContext, document.Root);

                context.Factory = new TransformProcessorFactory();

                await (await context.Factory.Find(document.Root)).Process(context, pageContext, document.Root);

                // The output key drops the ".page" part in the same folder, e.g.
                // "docs/about.page.html" becomes "docs/about.html".
                TraversablePath path2 = pageKey.Folder.Combine(pageKey.Name.Replace(".page.html", ".html"));
                context.AddPage(path2, pageContext);
            }
            
            // Consolidation starts only after the loop above has added every page to
            // context.Documents.
            context.Factory = new ConsolidateProcessorFactory();

            foreach (PageContext item in context.Documents.Values)
            {
                pageContext = item;
                if (pageContext.Content != null)
                {                    
                    // Count is read again on every iteration, so elements added to Content during
                    // this loop are also processed.
                    for (int ix = 0; ix < pageContext.Content.Count; ix++)
                    {
                        HTMLElement element = pageContext.Content[ix];
                        await (await context.Factory.Find(element)).Process(context, pageContext, element);
                    }
                }
            }

            return context;
        }

        /// <summary>
        /// Runs the same three passes on one in-memory document with no loader, keyed as
        /// "index.page.html" and stored as "index.html".
        /// </summary>
        public async Task<ProcessorContext> Process(HTMLDocument document, IDictionary<string, object> defines = null)
        {
            ProcessorContext context = new ProcessorContext(this);

            if (defines != null)
            {
                foreach (var item in defines)
                {
                    context.Defines.Add(item);
                }
            }

            context.Factory = new DefinesProcessorFactory();

            PageContext pageContext = new PageContext(TraversablePath.From("index.page.html"), context);

            await (await context.Factory.Find(document.Root)).Process(context, pageContext, document.Root);

            context.Factory = new TransformProcessorFactory();

            await (await context.Factory.Find(document.Root)).Process(context, pageContext, document.Root);

            context.AddPage(TraversablePath.From("index.html"), pageContext);

            context.Factory = new ConsolidateProcessorFactory();

            if (pageContext.Content != null)
            {
                for (int ix = 0; ix < pageContext.Content.Count; ix++)
                {
                    HTMLElement element = pageContext.Content[ix];
                    await (await context.Factory.Find(element)).Process(context, pageContext, element);
                }
            }

            return context;
        }

    }
}
