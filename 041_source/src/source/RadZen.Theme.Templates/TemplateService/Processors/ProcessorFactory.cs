/*
 * Picks the processor for an element by asking each registered processor in list order and
 * returning the first that accepts it, or throws NotImplementedException naming the element.
 * Subclasses must fill the list in their constructors, because the base constructor leaves it
 * unset.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors
{
    public class ProcessorFactory
    {
        protected List<IProcessor> processors;

        public ProcessorFactory()
        {
        }

        public async Task<IProcessor> Find(HTML.HTMLElement childElement)
        {
            foreach (IProcessor processor in this.processors)
            {
                if (await processor.Handles(childElement))
                {
                    return processor;
                }
            }
            throw new NotImplementedException($"A processor for {childElement.Name} is not yet implemented.");
        }
    }
}
