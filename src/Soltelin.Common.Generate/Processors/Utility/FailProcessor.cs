/*
 * Catch-all processor for the end of a processor list: Handles throws with the element's name
 * instead of returning, so reaching it stops processing, and Process always throws
 * NotSupportedException.
 */
using Soltelin.Common.Generate.HTML;
using System;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors.Utility
{
    public class FailProcessor : BaseProcessor
    {
        public override async Task<Boolean> Handles(HTMLElement element)
        {
            throw new Exception("The failure processor was called as the element "+element.Name+" could not be handled.");
        }

        public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element,HTMLElement targetParentElement)
        {
            throw new NotSupportedException();
        }
    }
}
