/*
 * Adds a class name to the output parent element when a condition holds. The condition attribute
 * is parsed and evaluated against the page defines. A missing field only produces a warning. A
 * parse error becomes a general exception.
 */
using RadZen.Common.TemplateService.Evaluator;
using RadZen.Common.TemplateService.Evaluator.Parser;
using RadZen.Common.TemplateService.HTML;
using System;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Renderer;

public class ClassProcessor : BaseProcessor
{
    public override async Task<bool> Handles(HTMLElement element)
    {
        return element.Name.Equals("class", System.StringComparison.CurrentCultureIgnoreCase);
    }

    public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
    {
        var className = element.Attribute("name")?.Value?.ToString();
        var condition = element.Attribute("condition")?.Value?.ToString();
        try
        {
            EvaluationFunction evaluationFunction = Parser.Parse(condition);
            try
            {
                var evaluatedCondition = evaluationFunction.Result(pageContext.Defines);
                // Nothing changes when there is no target parent. A bool result must be true, and
                // any other non-null result counts as true. For example, "x" adds the class, while
                // false or null does not.
                if(targetParentElement != null && (evaluatedCondition is bool && evaluatedCondition || !(evaluatedCondition is bool) && evaluatedCondition != null))
                {
                    string currentClasses = targetParentElement.Attribute("class")?.Value?.ToString();
                    // For example, existing "a b" plus name "c" gives "a b c". A blank or missing
                    // class attribute is replaced by the name alone.
                    string newClasses = string.IsNullOrWhiteSpace(currentClasses) ? className : currentClasses + " " + className;
                    targetParentElement.SetAttribute("class", newClasses);
                }
            }
            catch (FieldNotFoundException fieldNotFoundException)
            {
                context.Warn(pageContext.Path, fieldNotFoundException.Field + " was not found at " + element.ToString(), pageContext.RootPath);
            }
        }
        catch (ParserException parserException)
        {
            // Wraps the parser message together with the raw condition text and the element's
            // text.
            throw new Exception($"Could not evaluate expression {condition} in class statement {element.ToString()}.  Inner error was {parserException.Message}.");
        }
    }
}
