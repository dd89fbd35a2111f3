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
            return !(dynamic)right.Result(variables);
        }
    }
}
