/*
 * Repeats an element's body once for each item of a collection found in the page defines, and
 * renders every pass into the same target parent.
 */
using Soltelin.Common.Generate.HTML;
using System;
using System.Collections;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors.Renderer
{
    public class ForEachProcessor : BaseProcessor
    {
        public override async Task<bool> Handles(HTMLElement element)
        {
            return element.Name.Equals("forEach", StringComparison.CurrentCultureIgnoreCase) || element.Name.Equals("for-each", StringComparison.CurrentCultureIgnoreCase);
        }

        public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            string variable = element.Attribute("var").Value.ToString();
            string collectionExpression = element.Attribute("in").Value.ToString();

            collectionExpression = ConsolidateVariablesHelper.ConsolidateString(collectionExpression, pageContext.Defines);

            // The subcontext name defaults to forEach when no context attribute is given.
            string contextName = element.Attribute("context")?.Value ?? "forEach";

            // The consolidated in expression is a dotted field path resolved against the defines;
            // a result that is not enumerable throws an exception naming the expression and the
            // element.
            object items = DottedFieldMapper.Get(collectionExpression, pageContext.Defines);

            if (!(items is IEnumerable)) throw new Exception("Field " + collectionExpression +" is not enumerable at " + element.ToString());

            foreach (object item in items as IEnumerable)
            {

                // Each pass sets the subcontext and binds the loop variable before rendering, then
                // releases the subcontext, so the subcontext is open only for that item.
                pageContext.SetSubcontext(contextName, item, element);

                pageContext.DefineLocal(variable, item);

                await base.Process(context, pageContext, element, targetParentElement);

                pageContext.ReleaseSubcontext(contextName);
            }
        }
    }
}
