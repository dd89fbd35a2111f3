/*
 * Adds a CSS class to the enclosing output element when a condition holds; the class element
 * itself adds nothing to the output.
 */
using Soltelin.Common.Generate.Evaluator;
using Soltelin.Common.Generate.HTML;
using System;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors.Renderer
{
    public class ClassProcessor : BaseProcessor
    {
        public override async Task<bool> Handles(HTMLElement element)
        {
            return element.Name.Equals("class", StringComparison.CurrentCultureIgnoreCase);
        }

        public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            string value = element.Attribute("name")?.Value;
            string condition = element.Attribute("condition")?.Value;

            try
            {

                // The condition is parsed as written, without variable consolidation; a parse
                // failure is rethrown as a general exception naming the expression and the
                // element.
                EvaluationFunction eval = Parser.Parse(condition);

                try
                {
                    dynamic evaluated = eval.Result(pageContext.Defines);

                    // The condition counts as met when it is true or any non-null non-bool value;
                    // with no target parent nothing is changed.
                    if (targetParentElement != null && ((evaluated is bool && evaluated) || (!(evaluated is bool) && evaluated != null)))
                    {
                        string cssClassList = targetParentElement.Attribute("class")?.Value;
                        // Appends with a space when the parent already has classes, so class
                        // "card" and name "active" give "card active"; an empty or whitespace list
                        // is replaced by the name alone.
                        string cssClassListToSet = string.IsNullOrWhiteSpace(cssClassList) ? value : cssClassList + " " + value;
                        targetParentElement.SetAttribute("class", cssClassListToSet);
                    }

                     return;
                } catch (FieldNotFoundException fnfe)
                {
                    // An unknown field only produces a warning and leaves the class attribute
                    // unchanged.
                    context.Warn(pageContext.Path, fnfe.Field + " was not found at " + element.ToString(), pageContext.RootPath);
                }
            }  catch (Parser.ParserException pe)
            {
                throw new Exception("Could not evaluate expression " + condition + " in class statement "+ element.ToString() +".  Inner error was " + pe.Message + ".");
            }
        }
    }
}
