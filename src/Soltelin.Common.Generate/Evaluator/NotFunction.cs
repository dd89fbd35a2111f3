/*
 * Negates one child expression, using the same truthiness as AND and OR, where non-bool values are
 * true unless null.
 */
using System.Collections.Generic;

namespace Soltelin.Common.Generate.Evaluator
{
    public class NotFunction : EvaluationFunction
    {
        private EvaluationFunction right;

        public NotFunction(EvaluationFunction right)
        {
            this.right = right;
        }

        public override object Result(IDictionary<string, object> variables)
        {
            var value = right.Result(variables);
            // A bool is inverted; anything else yields true only for null, so 0 gives false and
            // null gives true.
            return value is bool boolValue ? !boolValue : value == null;
        }
    }
}
