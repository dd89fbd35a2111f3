/*
 * Logically negates the value of a single child expression.
 */
using System.Collections.Generic;

namespace RadZen.Common.TemplateService.Evaluator
{
	public class NotFunction : EvaluationFunction
	{
		private EvaluationFunction right;

		public NotFunction(EvaluationFunction right)
		{
			this.right = right;
		}

		public override object Result(System.Collections.Generic.IDictionary<string, object> variables)
		{
			// The dynamic cast binds ! at run time, so the child must yield a bool or a type
			// defining !.
			return ! (dynamic)right.Result(variables);
		}
	}
}
