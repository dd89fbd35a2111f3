/*
 * Claims a root element (no parent) named page, matched ignoring case, and leaves its processing
 * to the base class.
 */
using Soltelin.Common.Generate.HTML;
using System;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors.Renderer
{
    public class PageProcessor : BaseProcessor
    {
        public override async Task<bool> Handles(HTMLElement element)
        {
            return element.Parent == null && element.Name.Equals("page", StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
