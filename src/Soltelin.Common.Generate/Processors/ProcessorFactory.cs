using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors
{
    public class ProcessorFactory
    {
        protected List<IProcessor> processors;
        
        public async Task<IProcessor> Find(HTML.HTMLElement childElement)
        {
            foreach (var processor in processors)
            {
                if (await processor.Handles(childElement)) { return processor; }
            }
            throw new NotImplementedException("A processor for " + childElement.Name + " is not yet implemented.");
        }

    }
}
