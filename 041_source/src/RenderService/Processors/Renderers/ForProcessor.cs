/*
 * Repeats the element's content over an inclusive integer range, binding the var attribute to each
 * counter value as a string.
 */
using RadZen.Common.TemplateService.HTML;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Renderer;
public class ForProcessor : BaseProcessor
{
    public override async Task<bool> Handles(HTMLElement element)
    {
        return element.Name.Equals("for", System.StringComparison.CurrentCultureIgnoreCase);
    }

    public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
    {
        var variable = element.Attribute("var").Value.ToString();
        var fromValueSrc = element.Attribute("from").Value.ToString();
        // Falls back to the raw attribute text when consolidation returns null, then parses the
        // result with Convert.ToInt32. The to and by values are handled the same way.
        var fromValue = Convert.ToInt32(ConsolidateVariablesHelper.ConsolidateString(fromValueSrc, pageContext.Defines) ?? fromValueSrc);
        var toValueSrc = element.Attribute("to").Value.ToString();
        var toValue = Convert.ToInt32(ConsolidateVariablesHelper.ConsolidateString(toValueSrc, pageContext.Defines) ?? toValueSrc);
        // The step defaults to 1 when there is no by attribute.
        var byValue = 1;
        if(element.Attribute("by") != null)
        {
            var byValueSrc = element.Attribute("by").Value.ToString();
            byValue = Convert.ToInt32(ConsolidateVariablesHelper.ConsolidateString(byValueSrc, pageContext.Defines) ?? byValueSrc);
        }

        // The upper bound is inclusive. For example, from 1 to 5 by 2 gives 1, 3, 5, and a from
        // value greater than to runs zero times.
        for (var i = fromValue; i <= toValue; i+=byValue)
        {
            pageContext.DefineLocal(variable, i.ToString());
            await base.Process(context, pageContext, element, targetParentElement);
        }
    }
}
