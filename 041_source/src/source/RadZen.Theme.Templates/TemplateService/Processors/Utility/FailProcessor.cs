/*
 * Registered last in factories as a final fallback: its Handles throws with the element's name
 * instead of answering, which aborts the pass.
 */
using RadZen.Common.TemplateService.HTML;
using System;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Utility
{
    public class FailProcessor : BaseProcessor
    {
        public override async Task<bool> Handles(HTMLElement element)
        {
            throw new Exception($@"The failure processor was called as the element {element.Name} could not be handled.");
        }
    }
}
