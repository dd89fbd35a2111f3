/*
 * Default renderer for elements no specific processor claimed. It copies the element without its
 * children under the target parent and lets the base processing fill that copy, unless an if
 * attribute leaves it out.
 */
using RadZen.Common.TemplateService.Evaluator;
using RadZen.Common.TemplateService.HTML;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Renderer
{
    public class AnyProcessor : BaseProcessor
    {
        public override async Task<bool> Handles(HTMLElement element) => true;

        public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            bool checkIfAttribute = true;
            var ifAttr = element.Attribute("if");

            if (ifAttr != null)
            {

                // The condition text gets page variables filled in, is parsed, and is evaluated
                // against the page definitions.
                var result = Parser.Parse(ConsolidateVariablesHelper.ConsolidateString(ifAttr.Value.ToString(), pageContext.Defines)).Result(pageContext.Defines);

                if (result == null)
                {
                    context.Warn(pageContext.Path, $"{ifAttr} at {element.ToString()} was not found.", pageContext.RootPath);
                }

                checkIfAttribute = false;
                // A true bool or any non-null non-bool keeps the element. False or null drops it,
                // so a result of "x" renders and false does not.
                if (result is bool && result || !(result is bool) && result != null)
                {
                    checkIfAttribute = true;
                }

                // Cleared before the copy below, so the condition is not carried into the output.
                element.SetAttribute("if", null);
            }


            if (checkIfAttribute)
            {
                HTMLElement newElement = new HTMLElement(element);
                newElement.ClearChildren();
                pageContext.Append(newElement, targetParentElement, true);

                await base.Process(context, pageContext, element, newElement);

            }
        }
    }
}
