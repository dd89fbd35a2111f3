/*
 * A validation attribute that treats its property as required only when the owning model's
 * StorageType equals the attribute's StorageType. Otherwise the property always passes.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace RadZen.Common.Storage.UI.Models
{
    public class RequiredIfStorageType : ValidationAttribute
    {
        public string StorageType { get; set; }

        protected override ValidationResult IsValid(
            object value,
            ValidationContext validationContext)
        {
            // Any other owning type throws NotSupportedException instead of returning a validation
            // result.
            if (validationContext.ObjectType != typeof(HousekeeperStorageConfigurationModel))
            {
                throw new NotSupportedException($"Only {nameof(HousekeeperStorageConfigurationModel)} is supported.");
            }

            var container = (HousekeeperStorageConfigurationModel)validationContext.ObjectInstance;

            // The comparison is ordinal and case-sensitive. Null on both sides also counts as a
            // match.
            if (StorageType == container.StorageType)
            {
                // Null, or an empty string, fails. A whitespace-only string and any non-string
                // value pass.
                if (value == null || (value.GetType() == typeof(string) && String.IsNullOrEmpty(value as string)))
                {
                    if (string.IsNullOrEmpty(validationContext.MemberName))
                    {
                        // A set ErrorMessage wins. The fallback text would start with the empty
                        // member name, and the result has no member names attached.
                        return new ValidationResult(
                            ErrorMessage ?? validationContext.MemberName + " is required.");
                    }
                    else
                    {
                        return new ValidationResult(
                            ErrorMessage ?? validationContext.MemberName + " is required.",
                            new[] { validationContext.MemberName });
                    }
                }
            }

            return ValidationResult.Success;
        }
    }
}
