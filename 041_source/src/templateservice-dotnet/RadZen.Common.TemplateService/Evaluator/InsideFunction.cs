/*
 * Parses a token collection into one expression tree at construction, then delegates every
 * evaluation to that tree.
 */
using System.Collections.Generic;

namespace RadZen.Common.TemplateService.Evaluator
{
	public class InsideFunction : EvaluationFunction
	{
		private EvaluationFunction function;

		public InsideFunction(System.Collections.Generic.ICollection<string> subexpression)
		{
			// Parsing here rather than in Result lets repeated evaluations reuse the same tree.
			this.function = Parser.Parse(subexpression, null);
		}

		public override object Result(System.Collections.Generic.IDictionary<string, object> variables)
		{
			return function.Result(variables);
		}
	}
}
