/*
 * Builds the factory for the rendering pass, where Find uses list order. Define elements are
 * dropped with their contents, while sections and content wrappers are dropped but their children
 * are processed. Specific processors come next, and AnyProcessor accepts every element, so any
 * processor meant to claim an element must sit before it. Here basedOn uses the Renderer version
 * rather than the Traversal one.
 */
using RadZen.Common.TemplateService.Processors.Consolidate;
using RadZen.Common.TemplateService.Processors.Definition;
using RadZen.Common.TemplateService.Processors.Renderer;
using RadZen.Common.TemplateService.Processors.Traversal;
using RadZen.Common.TemplateService.Processors.Utility;
using System.Collections.Generic;

namespace RadZen.Common.TemplateService.Processors
{
    public class TransformProcessorFactory : ProcessorFactory
    {
        public TransformProcessorFactory()
        {
            this.processors = new List<IProcessor> {
                new SkipProcessor("^define$"),
                new SkipProcessor(true, "^sections$", "^content$"),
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
}
