/*
 * Repeats the element that opened a named sub-context (forEach by default) once for each item of a
 * collection, which lets nested data recurse through the same markup. The collection is resolved
 * as a dotted path against the current sub-context value. For each item it rebinds the sub-context
 * and the loop variable, passes the context element rather than this one to base processing, and
 * then restores both.
 */
using Soltelin.Common.Generate.HTML;
using System;
using System.Collections;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors.Renderer
{
    public class RecurseEachProcessor : BaseProcessor
    {
        public override async Task<bool> Handles(HTMLElement element)
        {
            return element.Name.Equals("recurseEach", StringComparison.CurrentCultureIgnoreCase) ||
                element.Name.Equals("recurse-each", StringComparison.CurrentCultureIgnoreCase);
        }

        public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            string contextName = element.Attribute("context")?.Value ?? "forEach";
            SubContextValue subContext = pageContext.SubContext(contextName);
            dynamic contextValue = subContext.Value;
            HTMLElement contextElement = subContext.Element;
            string variable = contextElement.Attribute("var").Value.ToString();
            // This element's own in attribute overrides the context element's, so a recursion can
            // walk a different field of each item.
            string sourceExpression = element.Attribute("in")?.Value ?? contextElement.Attribute("in").Value.ToString();
            sourceExpression = ConsolidateVariablesHelper.ConsolidateString(sourceExpression, pageContext.Defines);
            try
            {
                dynamic sourceValue = DottedFieldMapper.Get(sourceExpression, contextValue);
                // A null source renders nothing. A non-null value that is not IEnumerable throws,
                // while a string passes and is walked one character at a time.
                if (!(sourceValue is IEnumerable) && sourceValue != null)
                    throw new Exception($"Field {sourceExpression} is not enumerable at {element.ToString()}");
                if (sourceValue != null)
                {
                    foreach (var item in (sourceValue as IEnumerable))
                    {
                        pageContext.SetSubcontext(contextName, item, contextElement);
                        // The outer binding of the variable is saved so that nested levels restore
                        // it after each item.
                        dynamic parentDefinition = pageContext.GetLocal(variable);
                        pageContext.DefineLocal(variable, item);
                        try
                        {
                            await base.Process(context, pageContext, contextElement, targetParentElement);
                        }
                        catch (FieldNotFoundException) { }
                        pageContext.ReleaseSubcontext(contextName);
                        pageContext.DefineLocal(variable, parentDefinition);
                    }
                    return;
                }
            }
            catch (FieldNotFoundException) { }
        }
    }
}
