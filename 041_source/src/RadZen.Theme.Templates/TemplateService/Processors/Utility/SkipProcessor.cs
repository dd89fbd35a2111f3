/*
 * Matches elements whose names fit any of the given regular expressions, ignoring case. Without
 * recurse it drops the element with its whole subtree. With recurse it drops only the element and
 * sends each child through the factory into the same target parent.
 */
using RadZen.Common.TemplateService.HTML;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Utility
{
    public class SkipProcessor : IProcessor
    {
        string[] skips;
        private bool recurse;

        public SkipProcessor(params string[] skips)
        {
            // A null skip list becomes empty, so Handles then matches nothing.
            this.skips = skips is null?Array.Empty<string>(): skips;
        }

        public SkipProcessor(bool recurse, params string[] skips):this(skips)
        {
            this.recurse = recurse;
        }
        
        public async Task<bool> Handles(HTMLElement element) => skips.Where(r => Regex.IsMatch(element.Name, r, RegexOptions.IgnoreCase)).Any();

        public async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement = null)
        {
            if (recurse)
            {
                // Loops over a copied list, so children changed during processing don't disturb
                // the loop.
                foreach (var childElement in element.Elements().ToList())
                {
                    await (await context.Factory.Find(childElement)).Process(context,pageContext, childElement, targetParentElement);
                }
            }
        }
    }
}
