/*
 * Repeats an element's body for each integer in an inclusive range, binding the counter as a
 * string local before each pass.
 */
using Soltelin.Common.Generate.HTML;
using System;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors.Renderer
{
    public class ForProcessor : BaseProcessor
    {
        public override async Task<bool> Handles(HTMLElement element)
        {
            return element.Name.Equals("for", StringComparison.CurrentCultureIgnoreCase);
        }

        public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            string variable = element.Attribute("var").Value.ToString();
            string fromValue = element.Attribute("from").Value.ToString();
            // Each bound is consolidated against the defines, falls back to the raw attribute text
            // when that yields null, and must parse as an integer.
            int from = Convert.ToInt32(ConsolidateVariablesHelper.ConsolidateString(fromValue, pageContext.Defines) ?? fromValue);

            string toValue = element.Attribute("to").Value.ToString();
            int to = Convert.ToInt32(ConsolidateVariablesHelper.ConsolidateString(toValue, pageContext.Defines) ?? toValue);

            // The step defaults to 1 when no by attribute is present.
            int by = 1;

            if (element.Attribute("by") != null)
            {
                string byValue = element.Attribute("by").Value.ToString();
                by = Convert.ToInt32(ConsolidateVariablesHelper.ConsolidateString(byValue, pageContext.Defines) ?? byValue);
            }

            // The range includes both ends: from 1, to 5, by 2 gives passes with 1, 3 and 5, while
            // a from greater than to gives no passes.
            for (int i = from; i <= to; i+=by)
            {
                pageContext.DefineLocal(variable, i.ToString());

                await base.Process(context, pageContext, element, targetParentElement);
            }
        }
    }
}
