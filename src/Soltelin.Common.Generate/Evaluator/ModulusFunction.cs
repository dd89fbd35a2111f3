/*
 * Computes the remainder of the left child's result divided by the right's, through a % lambda
 * passed to CoerceFunctions.
 */
using System.Collections.Generic;

namespace Soltelin.Common.Generate.Evaluator
{
    public class ModulusFunction : EvaluationFunction
    {
        private EvaluationFunction left;
        private EvaluationFunction right;

        public ModulusFunction(EvaluationFunction left, EvaluationFunction right)
        {
            this.left = left;
            this.right = right;
        }

        public override object Result(IDictionary<string, object> variables)
        {
            // The sign follows the dividend (-7 % 3 gives -1, 7 % 3 gives 1), and an int zero
            // divisor throws DivideByZeroException.
            return CoerceFunctions(variables, left, right, (dynamic left, dynamic right) =>
                left % right);
        }
    }
}
