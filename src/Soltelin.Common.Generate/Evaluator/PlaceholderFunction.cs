/*
 * Holds a fixed string that every evaluation returns unchanged.
 */
using System.Collections.Generic;

namespace Soltelin.Common.Generate.Evaluator
{
    public class PlaceholderFunction : EvaluationFunction
    {
        private string placeholder;

        public PlaceholderFunction(string value)
        {
            placeholder = value;
        }

        public override object Result(IDictionary<string, object> variables)
        {
            // The variables dictionary is ignored, so no lookup happens, and the stored text comes
            // back even if a variable shares its name.
            return placeholder;
        }
    }
}
