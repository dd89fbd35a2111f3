/*
 * Acts as the catch-all renderer: it accepts any element, optionally drops it on its if attribute,
 * and otherwise copies the element, without that attribute or its children, into the output before
 * passing it to the base processing.
 */
using Soltelin.Common.Generate.Evaluator;
using Soltelin.Common.Generate.HTML;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors.Renderer
{
    public class AnyProcessor : BaseProcessor
    {
        public override async Task<bool> Handles(HTMLElement element)
        {
            return true;
        }

        public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            bool processOk = true;

            HTMLAttribute attribute = element.Attribute("if");

            if(attribute != null)
            {
                // The if expression has its variables consolidated from the page defines, is
                // parsed, and is then evaluated against those same defines.
                dynamic eval = Parser.Parse(ConsolidateVariablesHelper.ConsolidateString(attribute.Value.ToString(), pageContext.Defines)).Result(pageContext.Defines);

                if(eval == null)
                {
                    context.Warn(pageContext.Path, $"{attribute} at {element.ToString()} was not found.", pageContext.RootPath);
                }

                // A null result keeps the element out, as does false; true or any non-null
                // non-bool value keeps it.
                processOk = false;
                var conditionMet = eval is bool && eval;
                if (conditionMet || (!(eval is bool) && eval != null))
                {
                    processOk = true;
                }

            }

            if (processOk)
            {
                // Only the element shell is appended here; the base call receives the original
                // element as its source and the copy as its new target parent.
                var newElement = new HTMLElement(element);
                newElement.SetAttribute("if", null);
                newElement.ClearChildren();
                pageContext.Append(newElement, targetParentElement, true);

                await base.Process(context, pageContext, element, newElement);
            }


            return;
        }
    }
}
