/*
 * Builds the factory for the consolidation pass. Section elements go to
 * ConsolidateSectionsProcessor, and every other element name matches the recursive skip, so its
 * children are still visited.
 */
using RadZen.Common.TemplateService.Processors.Consolidate;
using RadZen.Common.TemplateService.Processors.Traversal;
using RadZen.Common.TemplateService.Processors.Utility;
using System.Collections.Generic;

namespace RadZen.Common.TemplateService.Processors
{
    public class ConsolidateProcessorFactory : ProcessorFactory
    {
        public ConsolidateProcessorFactory()
        {
            this.processors = new List<IProcessor>
            {
                new ConsolidateSectionsProcessor(),
                new SkipProcessor(true, "^.*$")
            };
        }
    }
}
