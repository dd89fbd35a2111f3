using System;
using System.ComponentModel.DataAnnotations;

namespace RadZen.Common.Models
{
    /// <summary>
    /// Validation attribute that passes a non-empty Guid, a non-empty nullable Guid, or a string
    /// that parses as a Guid; any other type fails.
    /// </summary>
    public class RequiredGuidAttribute : ValidationAttribute
    {
        /// <summary>
        /// Makes callers supply a ValidationContext, which IsValid reads for the message and member
        /// name.
        /// </summary>
        public override bool RequiresValidationContext => true;

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // A set ErrorMessage wins; otherwise the message uses the display name, falling back
            // to the member name.
            var message = ErrorMessage ?? $"The {validationContext.DisplayName ?? validationContext.MemberName} field is required.";
            var passed = true;

            if (value is string)
            {
                if (string.IsNullOrEmpty(value as string) || !Guid.TryParse(value as string, out _))
                {
                    passed = false;
                }
            }
            else if (value is Guid?)
            {
                if (value == null || ((Guid?)value) == Guid.Empty)
                {
                    passed = false;
                }
            }
            else if (value is Guid)
            {
                if (((Guid)value) == Guid.Empty)
                {
                    passed = false;
                }
            }
            else // unknown type...
            {
                // A null value lands here, since none of the type tests match null.
                passed = false;
            }


            if (passed)
            {
                return ValidationResult.Success;
            }

            // Naming the member ties the error to that field.
            return new ValidationResult(message, new[] { validationContext.MemberName });
        }
    }
}
