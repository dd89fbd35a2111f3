/*
 * Evaluates an if element's condition attribute against the page defines and passes the element on
 * to the base processing only when the result is true, or is any non-null value that is not a
 * boolean. Evaluation errors from the parser are rethrown with the condition and the element
 * attached.
 */
using Soltelin.Common.Generate.Evaluator;
using Soltelin.Common.Generate.HTML;
using System;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors.Renderer
{
    public class IfProcessor : BaseProcessor
    {
        public override async Task<bool> Handles(HTMLElement element)
        {
            return element.Name.Equals("if", StringComparison.CurrentCultureIgnoreCase);
        }

        public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            string condition = element.Attribute("condition").Value.ToString();
            // Variables in the condition text are consolidated from the defines before parsing.
            condition = ConsolidateVariablesHelper.ConsolidateString(condition, pageContext.Defines);

            try
            {
                dynamic result = Parser.Parse(condition).Result(pageContext.Defines);
                if (result == null)
                {
                    context.Warn(pageContext.Path, $"{condition} at {element.ToString()} was not found.", pageContext.RootPath);
                }
                // A null result gets a warning and is then skipped, and false is skipped too; a
                // string or other object counts as true.
                if ((result is bool && result) || (!(result is bool) && result != null)) await base.Process(context, pageContext, element, targetParentElement);
            }
            catch (Parser.ParserException parserException)
            {
                // The parser error is rewrapped in a plain Exception whose message holds the
                // condition, the element and the inner message.
                throw new System.Exception($"Could not evaluate expression {condition} in if statement {element.ToString()}" +
                    $".  Inner error was {parserException.Message}.");
            }
        }
    }
}
