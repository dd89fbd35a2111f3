/*
 * Logical AND over two child expressions, where each value the lambda receives is first reduced to
 * a bool by the rule that non-null means true.
 */
using System.Collections.Generic;

namespace Soltelin.Common.Generate.Evaluator
{
    public class AndFunction : EvaluationFunction
    {
        private EvaluationFunction left;
        private EvaluationFunction right;

        public AndFunction(EvaluationFunction left, EvaluationFunction right)
        {
            this.left = left;
            this.right = right;
        }

        public override object Result(IDictionary<string, object> variables)
        {
            return CoerceFunctions(variables, left, right, (dynamic left, dynamic right) =>
            {
                // Any non-bool counts as true when it is non-null, so 0 or an empty string is true
                // and only null is false; NotFunction and OrFunction use the same rule.
                if (!(left is bool))
                {
                    left = left != null;
                }

                if (!(right is bool))
                {
                    right = right != null;
                }

                return left && right;
            });
        }
    }
}
