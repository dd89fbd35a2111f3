/*
 * A data-annotation attribute for fields that become required depending on another property's
 * value.
 */
using System.ComponentModel.DataAnnotations;

namespace RadZen.Common.Storage.UI.Models
{
    /// <summary>Requires a value when the named property's value, as text, equals PropertyValue.</summary>
    public class RequiredIfEquals : ValidationAttribute
    {
        public string PropertyName { get; set; }

        public string PropertyValue { get; set; }

        /// <summary>
        /// Validation without a ValidationContext is not supported, because the other property is
        /// read from the context.
        /// </summary>
        public override bool RequiresValidationContext => true;

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // Looks up the other property on the validated object's runtime type. A missing
            // property or a null value gives null, which matches only a null PropertyValue.
            var other = validationContext.ObjectType.GetProperty(PropertyName)?.GetValue(validationContext.ObjectInstance);
            // The comparison uses ToString text, so a bool true must be given as "True". Null or
            // empty values fail, but whitespace passes.
            if (other?.ToString() == PropertyValue && string.IsNullOrEmpty(value?.ToString()))
            {
                return new ValidationResult(ErrorMessage ?? $"The {validationContext.DisplayName} field is required.", new[] { validationContext.MemberName });
            }
            return ValidationResult.Success;
        }
    }
}
