using Soltelin.Common.Generate.HTML;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors.Utility
{
    public class SkipProcessor : IProcessor
    {
        private string[] skips;
        private bool recurse;

        public SkipProcessor(params string[] skips)
        {
            this.skips = skips ?? new String[] { };
        }
        public SkipProcessor(bool recurse, params string[] skips):this(skips)
        {
            this.recurse = recurse;
        }


        public async Task<bool> Handles(HTMLElement element)
        {
            return skips.Where(r => Regex.IsMatch(element.Name, r, RegexOptions.IgnoreCase)).Any();
        }

        public async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement = null)
        {
            if (recurse)
            {
                foreach (HTMLElement childElement in element.Elements().ToList())
                {
                    var processor = await context.Factory.Find(childElement);
                    await processor.Process(context, pageContext, childElement, targetParentElement);
                }
            }
        }
    }
}
