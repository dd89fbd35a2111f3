using System;
using System.ComponentModel.DataAnnotations;

namespace RadZen.Common.Models
{
    /// <summary>
    /// Validation attribute that requires a value only when another property on the same object
    /// equals RequiredValue; otherwise it always passes.
    /// </summary>
    public class RequiredIfAttribute : ValidationAttribute
    {
        public string Property { get; set; }

        public object RequiredValue { get; set; }

        public override bool RequiresValidationContext => true;

        /// <summary>
        /// GetProperty matches propertyName case-sensitively.
        /// </summary>
        public RequiredIfAttribute(string propertyName, object requiredValue)
        {
            Property = propertyName;
            RequiredValue = requiredValue;
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // Check if value and required value are equals..
            var otherPropertyValue = validationContext.ObjectType.GetProperty(Property)
                .GetValue(validationContext.ObjectInstance);

            // Two nulls count as a match; otherwise Equals decides, so a boxed int 5 matches
            // RequiredValue 5 but not a long 5.
            if ((otherPropertyValue == null && RequiredValue == null) || (otherPropertyValue != null && otherPropertyValue.Equals(RequiredValue)))
            {
                // A null value or an empty string fails; whitespace and non-string values such as
                // 0 pass.
                if ((value is string && string.IsNullOrEmpty(value as string))
                    || value == null)
                {
                    return new ValidationResult(ErrorMessage ?? $"The {validationContext.DisplayName ?? validationContext.MemberName} field is required.", new[] { validationContext.MemberName });
                }
            }

            return ValidationResult.Success;
        }
    }
}
