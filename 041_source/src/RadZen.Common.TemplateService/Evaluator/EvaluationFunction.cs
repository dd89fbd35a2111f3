using System;
using System.Collections.Generic;

namespace RadZen.Common.TemplateService.Evaluator
{
    public abstract class EvaluationFunction
    {
		/// <summary>
		/// Coerces Variables to work with functions.
		/// </summary>
		protected dynamic CoerceFunctions(IDictionary<string, dynamic> variables, EvaluationFunction left, EvaluationFunction right, Func<dynamic, dynamic, dynamic> eval)
		{
			var leftVariable = left is VariableFunction;
			var rightVariable = right is VariableFunction;

			// Neither is a Variable
			if (leftVariable == false && rightVariable == false)
			{
				return eval(left.Result(variables), right.Result(variables));
			}

			// Both are Variables - must coerce.
			if (leftVariable && rightVariable)
			{
				var leftValue = Coerce(left.Result(variables));
				var rightValue = Coerce(right.Result(variables));

				// When coercing gave values of the same type, evaluate them, otherwise just use the unadjusted values.
				if (leftValue != null && rightValue != null && leftValue.GetType() == rightValue.GetType())
				{
					return eval(leftValue, rightValue);
				}

				// Fall back to the raw values when coercion yields differing types, e.g. "5"
				// becomes int but "abc" stays string.
				return eval(left.Result(variables), right.Result(variables));
			}

			// Left is a Variable - it must be coerced to the right operand's type.
			if (leftVariable)
			{
				dynamic rightValue = right.Result(variables);
				// A null operand gives no type to coerce to, so both sides pass through unchanged.
				if (rightValue == null)
				{
					return eval(left.Result(variables), rightValue);
				}
				var rightType = rightValue.GetType();

				if (rightValue is Array && (rightValue as Array).Length > 0)
				{
					// Arrays are coerced against their first element's type, so a variable
					// compared with an int array becomes an int. An empty array keeps the array
					// type.
					rightType = (rightValue as Array).GetValue(0).GetType();
				}

				dynamic leftValue = Coerce(left.Result(variables), rightType);

				return eval(leftValue, rightValue);
			}

			// Right is a Variable - it must be coerced to the left operand's type.
			if (rightVariable)
			{
				dynamic leftValue = left.Result(variables);
				if (leftValue == null)
				{
					return eval(leftValue, right.Result(variables));
				}
				var leftType = leftValue.GetType();

				if (leftValue is Array && (leftValue as Array).Length > 0)
				{
					leftType = (leftValue as Array).GetValue(0).GetType();
				}

				dynamic rightValue = Coerce(right.Result(variables), leftType);

				return eval(leftValue, rightValue);
			}

			throw new Exception("Unrecognised variable combination.");
		}

		private dynamic Coerce(dynamic value, Type targetType = null)
		{
			// Only format and cast failures fall back to the raw value. Other exceptions, such as
			// overflow, propagate.
			try
			{
				//If we have a JToken, we can convert it to a .NET object using ToObject
				//This will ensure we get an int, instead of a long and a correct .NET Enum for enums
				if (value is Newtonsoft.Json.Linq.JValue)
				{
					return (value as Newtonsoft.Json.Linq.JValue).ToObject(targetType);
				}

				return Convert.ChangeType(value, targetType);
			}
			catch (FormatException)
			{
				return value;
			}
			catch (InvalidCastException)
			{
				return value;
			}
		}

		private dynamic Coerce(dynamic value)
		{
			// avoid null being coerced
			if (value == null)
			{
				return null;
			}

			int intValue;

			// Order matters: int is tried before decimal and bool, so "5" gives int 5, "5.5"
			// decimal 5.5 and "true" bool. Anything else ends as a string.
			if (Int32.TryParse(value.ToString(), out intValue))
			{
				return intValue;
			}

			decimal decValue;

			if (Decimal.TryParse(value.ToString(), out decValue))
			{
				return decValue;
			}

			bool boolValue;

			if (Boolean.TryParse(value.ToString(), out boolValue))
			{
				return boolValue;
			}

			return value.ToString();
		}

		public abstract dynamic Result(IDictionary<string, dynamic> variables);
	}
}
