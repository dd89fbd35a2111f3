/*
 * Wraps a parsed subexpression: the token collection is parsed once on construction, and each
 * evaluation forwards the variables to the resulting tree.
 */
using System.Collections.Generic;

namespace Soltelin.Common.Generate.Evaluator
{
    public class InsideFunction : EvaluationFunction
    {
        private EvaluationFunction function;

        public InsideFunction(ICollection<string> subexpression)
        {
            // Parsing here means that repeated Result calls reuse one tree.
            function = Parser.Parse(subexpression, null);
        }

        public override object Result(IDictionary<string, object> variables)
        {
            return function.Result(variables);
        }
    }
}
