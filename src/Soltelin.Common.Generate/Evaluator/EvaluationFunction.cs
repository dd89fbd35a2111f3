/*
 * Base for expression nodes that evaluate against a dictionary of variable values. CoerceFunctions
 * lets a subclass apply a two-argument operation to its operands, first converting variable
 * results so both sides share a type: a variable beside a constant is converted to the constant's
 * type, and two variables are each converted by parsing their text.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using Soltelin.Common;

namespace Soltelin.Common.Generate.Evaluator
{
    /// <summary>
    /// Evaluator function to be applied to a pair of constants or variables.
    /// </summary>
    public abstract class EvaluationFunction
    {
        /// <summary>
        /// Perform the mathematical or logical operation on the current pair of variables.
        /// </summary>
        /// <param name="variables">Dictioniary matching a 2-pair of constants or variables to their actual values.</param>
        /// <returns>Mathematical or logical result of the operation.</returns>
        public abstract dynamic Result(IDictionary<string, dynamic> variables);

        /// <summary>
        /// Only VariableFunction operands are converted; constant results always pass to eval
        /// unchanged.
        /// </summary>
        protected dynamic CoerceFunctions(IDictionary<string, dynamic> variables, EvaluationFunction left, EvaluationFunction right, Func<dynamic, dynamic, dynamic> eval)
        {
            bool varLeft = left is VariableFunction;
            bool varRight = right is VariableFunction;

            if (!varLeft && !varRight)
                return eval(left.Result(variables), right.Result(variables));

            // Both sides are variables, so neither gives a type to aim for; each is parsed on its
            // own.
            if (varLeft && varRight)
            {
                dynamic coercedLeft = Coerce(left.Result(variables));
                dynamic coercedRight = Coerce(right.Result(variables));

                // For example, "5" parses to int 5 and "5.0" to decimal 5.0, so the types differ
                // and both sides are evaluated again and compared raw.
                if (coercedLeft != null && coercedRight != null && coercedLeft.GetType() == coercedRight.GetType())
                    return eval(coercedLeft, coercedRight);

                return eval(left.Result(variables), right.Result(variables));
            }

            if (varLeft)
            {
                dynamic constant = right.Result(variables);
                if (constant == null)
                    return eval(left.Result(variables), constant);
                dynamic paramType = constant.GetType();

                // For a non-empty array constant, the variable is converted to the element type
                // instead, e.g. int for an int[].
                if ((constant is Array) && (constant as Array).Length > 0)
                    paramType = (constant as Array).GetValue(0).GetType();

                dynamic newLeft = Coerce(left.Result(variables), targetType: paramType);
                return eval(newLeft, constant);
            }

            if (varRight)
            {
                dynamic constant = left.Result(variables);
                if (constant == null)
                    return eval(constant, right.Result(variables));
                dynamic paramType = constant.GetType();

                if ((constant is Array) && (constant as Array).Length > 0)
                    paramType = (constant as Array).GetValue(0).GetType();

                dynamic newRight = Coerce(right.Result(variables), targetType: paramType);
                return eval(constant, newRight);
            }

            throw new Exception("Unrecognised variable combination.");
        }

        /// <summary>
        /// Only format and cast failures fall back to the unconverted value; other exceptions
        /// propagate to the caller.
        /// </summary>
        private dynamic Coerce(dynamic value, Type targetType = null)
        {
            try
            {
                if (value is JValue)
                    return (value as JValue).ToObject(targetType);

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

        /// <summary>
        /// Tries int before decimal so whole numbers stay int, then bool; any other non-null value
        /// becomes its string form.
        /// </summary>
        private dynamic Coerce(dynamic value)
        {
            if (value == null)
                return null;

            int iVal;
            if (int.TryParse(value.ToString(), out iVal))
                return iVal;

            decimal decVal;
            if (decimal.TryParse(value.ToString(), out decVal))
                return decVal;

            bool boolVal;
            if (bool.TryParse(value.ToString(), out boolVal))
                return boolVal;

            return value.ToString();
        }
    }
}
