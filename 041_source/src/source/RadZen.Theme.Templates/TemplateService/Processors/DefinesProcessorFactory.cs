/*
 * Builds the factory for the definitions pass, which follows imports and basedOn templates and
 * collects resources and defines. Find takes the first match, so the catch-all recursive skip must
 * stay after these processors; it walks into every other element without producing output.
 */
using System.Collections.Generic;
using RadZen.Common.TemplateService.Processors.Definition;
using RadZen.Common.TemplateService.Processors.Traversal;
using RadZen.Common.TemplateService.Processors.Utility;

namespace RadZen.Common.TemplateService.Processors
{
    public class DefinesProcessorFactory : ProcessorFactory
    {
        public DefinesProcessorFactory()
        {
            this.processors = new List<IProcessor>
            {                
                new ImportProcessor(),
                new BasedOnProcessor(),
                new ResourceProcessor(),
                new DefineProcessor(),
                new SkipProcessor(true, "^.*$"),
                new FailProcessor()
            };
        }
    }

}
