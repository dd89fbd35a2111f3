/*
 * Computes a logical OR of two child expressions through CoerceFunctions, first turning any
 * non-bool operand into a truth value.
 */
using System.Collections.Generic;

namespace RadZen.Common.TemplateService.Evaluator
{
	public class OrFunction : EvaluationFunction
	{
		private EvaluationFunction left;
		private EvaluationFunction right;

		public OrFunction(EvaluationFunction left, EvaluationFunction right)
		{
			this.left = left;
			this.right = right;
		}

		public override object Result(System.Collections.Generic.IDictionary<string, object> variables)
		{
			return CoerceFunctions(variables, this.left, this.right, (left, right) =>
			{
				// A non-bool operand counts as true when non-null, so "x" with null gives true ||
				// false, which is true.
				if (!(left is bool))
				{
					left = (left != null);
				}
				if (!(right is bool))
				{
					right = (right != null);
				}
				// Both operands are bool at this point.
				return left || right;
			});
		}
	}
}
