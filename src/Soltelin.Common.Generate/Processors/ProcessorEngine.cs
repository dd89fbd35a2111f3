/*
 * Runs page HTML documents through three passes, each driven by the processor list in the shared
 * context's Factory. For each page, a defines pass and then a transform pass start at the document
 * root, asking the current factory for a processor for that root, and the PageContext is then
 * registered under its output name. After every page is registered, a consolidate pass visits each
 * page's Content elements. Because all passes read context.Factory, it is reassigned before each
 * pass, and caller defines are copied in before any page runs.
 */
using Soltelin.Common.Generate.Loaders;
using Soltelin.Common.Generate.Processors.Consolidate;
using Soltelin.Common.Generate.Processors.Definition;
using Soltelin.Common.Generate.Processors.Renderer;
using Soltelin.Common.Generate.Processors.Traversal;
using Soltelin.Common.Generate.Processors.Utility;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors
{
    /// <summary>
    /// Processor list for the transform pass, closing with AnyProcessor and then FailProcessor;
    /// since FailProcessor.Handles throws with the element name, an element that reaches it aborts
    /// the run.
    /// </summary>
    public class TransformProcessorFactory : ProcessorFactory
    {
        public TransformProcessorFactory()
        {
            this.processors = new List<IProcessor>()
            {
                new SkipProcessor("^define$"),
                new SkipProcessor(recurse: true, "^sections$","^content$"),
                new LetProcessor(),
                new ResourceProcessor(),
                new ResourceLinkerProcessor(),
                new IfProcessor(),
                new ClassProcessor(),
                new ForProcessor(),
                new ForEachProcessor(),
                new RecurseEachProcessor(),
                new DefineComponentProcessor(),
                new DefineSectionProcessor(),
                new ConsolidateComponentsProcessor(),
                new ImportProcessor(),
                new Renderer.BasedOnProcessor(),
                new ContentProcessor(),
                new PageProcessor(),
                new AnyProcessor(),
                new FailProcessor()
            };
        }
    }

    /// <summary>
    /// Used only by Consolidate; the final pattern ^.*$ matches any name.
    /// </summary>
    public class ConsolidateProcessorFactory : ProcessorFactory
    {
        public ConsolidateProcessorFactory()
        {
            this.processors = new List<IProcessor>()
            {
                new ConsolidateSectionsProcessor(),
                new SkipProcessor(recurse: true, @"^.*$"),
            };
        }
    }

    /// <summary>
    /// Used for the first pass on each page, before the transform pass.
    /// </summary>
    public class DefinesProcessorFactory : ProcessorFactory
    {
        public DefinesProcessorFactory()
        {
            this.processors = new List<IProcessor>()
            {
                new ImportProcessor(),
                new Traversal.BasedOnProcessor(),
                new ResourceProcessor(),
                new DefineProcessor(),
                new SkipProcessor(recurse: true, @"^.*$"),
                new FailProcessor()
            };
        }
    }

    public class ProcessorEngine
    {

        public ProcessorEngine()
        {
        }

        /// <summary>
        /// Gathers the pages, runs both passes on each page in turn, consolidates, and returns the
        /// one context holding every page.
        /// </summary>
        public async Task<ProcessorContext> Process(ILoader loader, IDictionary<String, dynamic> defines = null, TraversablePath path = null, HTML.HTMLDocument processDocument = null)
        {
            if (path == null) { path = TraversablePath.RootPath; }

            IDictionary<TraversablePath, HTML.HTMLDocument> pages = new Dictionary<TraversablePath, HTML.HTMLDocument>();
            if (processDocument != null)
            {
                // A supplied document gets the fixed name index.page.html, so it is output as
                // index.html.
                pages[TraversablePath.From("index.page.html")] = processDocument;
            }
            else
            {
                // A path ending in .html is a single page; any other path is searched for pages.
                if (path.EndsWith(".html"))
                {
                    pages[path] = HTML.HTMLDocument.Parse(await loader.Load(path));
                }
                else
                {
                    // Matches names ending in .page.html, such as a.page.html or docs/a.page.html,
                    // but not a.html.
                    foreach (var r in await loader.Find(path, @"^(?:.*/){0,1}.*[.]page[.]html$"))
                    {
                        try
                        {
                            pages[r] = HTML.HTMLDocument.Parse(await loader.Load(r));
                        }
                        catch (Exception cx)
                        {
                            // Wraps the parse or load error with the page path as the message, so
                            // the failing page can be identified.
                            throw new Exception($"{r}", cx);
                        }
                    }
                }
            }

            ProcessorContext context = new ProcessorContext(this, loader);

            if (defines != null)
            {
                foreach (var r in defines)
                {
                    context.Defines.Add(r);
                }
            }

            foreach (var name in pages.Keys)
            {
                // A new factory is assigned for each pass of each page, because the consolidate
                // pass from an earlier call replaces context.Factory.
                context.Factory = new DefinesProcessorFactory();
                var pageContext = new PageContext(name, context);
                HTML.HTMLDocument document = pages[name];
                var processor = await context.Factory.Find(document.Root);
                await processor.Process(context, pageContext, document.Root);

                context.Factory = new TransformProcessorFactory();
                processor = await context.Factory.Find(document.Root);
                await processor.Process(context, pageContext, document.Root);

                // Drops the .page part of the name, so blog/post.page.html is output as
                // blog/post.html.
                var outputName = name.Folder.Combine(name.Name.Replace(".page.html", ".html"));

                context.AddPage(outputName, pageContext);
            }

            // Runs only after every page has been added to the context.
            await Consolidate(context);

            return context;
        }

        /// <summary>
        /// Same two passes for one in-memory document, with no loader, registered directly as
        /// index.html.
        /// </summary>
        public async Task<ProcessorContext> Process(HTML.HTMLDocument document, IDictionary<String, dynamic> defines = null)
        {
            ProcessorContext context = new ProcessorContext(this, null);
            if (defines != null)
            {
                foreach (var r in defines)
                {
                    context.Defines.Add(r);
                }
            }
            context.Factory = new DefinesProcessorFactory();
            var pageContext = new PageContext(TraversablePath.From("index.page.html"), context);
            var processor = await context.Factory.Find(document.Root);
            await processor.Process(context, pageContext, document.Root);

            context.Factory = new TransformProcessorFactory();
            processor = await context.Factory.Find(document.Root);
            await processor.Process(context, pageContext, document.Root);

            context.AddPage(TraversablePath.From("index.html"), pageContext);

            await Consolidate(context);

            return context;
        }

        private static async Task Consolidate(ProcessorContext context)
        {
            context.Factory = new ConsolidateProcessorFactory();
            foreach (var pageContext in context.Documents.Values)
            {
                if (pageContext.Content != null)
                {
                    // Count is read on every iteration, so elements appended to Content while it
                    // is processed are visited too.
                    for (var ix = 0; ix < pageContext.Content.Count; ix++)
                    {
                        var element = pageContext.Content[ix];
                        var processor = await context.Factory.Find(element);
                        await processor.Process(context, pageContext, element);
                    }
                }
            }
        }
    }
}
