/*
 * Renders the element's content only when its condition evaluates as true against the page
 * defines. The condition text is consolidated before parsing. Parser failures are rethrown as a
 * general exception that carries the condition.
 */
using RadZen.Common.TemplateService.Evaluator;
using RadZen.Common.TemplateService.Evaluator.Parser;
using RadZen.Common.TemplateService.HTML;
using System;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Renderer;
public class IfProcessor : BaseProcessor
{
    public override async Task<bool> Handles(HTMLElement element)
    {
        return element.Name.Equals("if", System.StringComparison.CurrentCultureIgnoreCase);
    }

    public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
    {
        var condition = element.Attribute("condition").Value.ToString();
        condition = ConsolidateVariablesHelper.ConsolidateString(condition, pageContext.Defines);
        try
        {
            EvaluationFunction evaluationFunction = Parser.Parse(condition);
            var evaluatedCondition = evaluationFunction.Result(pageContext.Defines);
            // A null result is reported as not found. It then falls through to the check below,
            // which skips rendering.
            if (evaluatedCondition == null)
            {
                context.Warn(pageContext.Path, condition + " at " + element.ToString() + " was not found.", pageContext.RootPath);
            }
            // Only bools can be false here. For example, a result of 0 or "no" still renders
            // because it is non-null.
            if (evaluatedCondition is bool && evaluatedCondition || !(evaluatedCondition is bool) && evaluatedCondition != null)
            {
                await base.Process(context, pageContext, element, targetParentElement);
            }
        }
        catch (ParserException parserException)
        {
            throw new Exception($"Could not evaluate expression {condition} in if statement {element.ToString()}.  Inner error was {parserException.Message}.");
        }
    }
}
