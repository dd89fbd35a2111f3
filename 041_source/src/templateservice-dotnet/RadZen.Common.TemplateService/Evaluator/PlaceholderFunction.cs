/*
 * Evaluates to the fixed string supplied at construction.
 */
namespace RadZen.Common.TemplateService.Evaluator
{
	public class PlaceholderFunction : EvaluationFunction
	{
		private string placeholder;

		public PlaceholderFunction(string value)
		{
			placeholder = value;
		}

		/// <summary>
		/// The variables are ignored, so every call returns the same value.
		/// </summary>
		public override object Result(System.Collections.Generic.IDictionary<string, object> variables)
		{
			return placeholder;
		}
	}
}
