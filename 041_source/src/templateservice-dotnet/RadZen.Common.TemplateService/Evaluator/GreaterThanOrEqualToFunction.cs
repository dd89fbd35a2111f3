/*
 * Compares two child expressions with greater-than-or-equal by handing both, with the variables,
 * to CoerceFunctions and applying >= to the values it passes to the lambda.
 */
using System.Collections.Generic;

namespace RadZen.Common.TemplateService.Evaluator
{
	public class GreaterThanOrEqualToFunction : EvaluationFunction
	{
		private EvaluationFunction left;
		private EvaluationFunction right;
		public GreaterThanOrEqualToFunction(EvaluationFunction left, EvaluationFunction right)
		{
			this.left = left; 
			this.right = right;
		}

		// A >= B
		public override object Result(System.Collections.Generic.IDictionary<string, object> variables)
		{
			return CoerceFunctions(variables, this.left, this.right, (left, right) =>
			{
				// The operands are dynamic, so >= is bound at run time to whatever operator their
				// types provide.
				return left >= right;
			});
		}
	}
}
