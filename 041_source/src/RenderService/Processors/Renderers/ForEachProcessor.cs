/*
 * Repeats the element's content once for each item of an enumerable taken from the page defines.
 * The in attribute is consolidated, then looked up as a dotted field path. Each item is bound to
 * the var name and exposed as a subcontext named by the context attribute, which defaults to
 * forEach.
 */
using RadZen.Common.TemplateService.HTML;
using System;
using System.Collections;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Renderer;
public class ForEachProcessor : BaseProcessor
{
    public override async Task<bool> Handles(HTMLElement element)
    {
        return element.Name.Equals("forEach", System.StringComparison.CurrentCultureIgnoreCase) || element.Name.Equals("for-each", System.StringComparison.CurrentCultureIgnoreCase);
    }

    public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
    {
        var variable = element.Attribute("var").Value.ToString();
        var itemValue = element.Attribute("in").Value.ToString();
        itemValue = ConsolidateVariablesHelper.ConsolidateString(itemValue, pageContext.Defines);
        var forEachContextName = element.Attribute("context")?.Value ?? "forEach";

        var items = DottedFieldMapper.Get(itemValue, pageContext.Defines);
        // A non-enumerable value, including null, throws with the field and the element. A string
        // value is IEnumerable, so it iterates over its characters.
        if (!(items is IEnumerable))
        {
            throw new Exception("Field " + itemValue + " is not enumerable at " + element.ToString());
        }
        foreach (var item in (items as IEnumerable))
        {
            pageContext.SetSubcontext(forEachContextName, item, element);
            pageContext.DefineLocal(variable, item);
            await base.Process(context, pageContext, element, targetParentElement);
            // The subcontext is released after every item and set again for the next one.
            pageContext.ReleaseSubcontext(forEachContextName);
        }
    }
}
