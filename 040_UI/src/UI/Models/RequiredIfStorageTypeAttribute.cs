/*
 * Makes a property required only while the HousekeeperStorageConfigurationModel being validated
 * has the same StorageType as the attribute. The type is read from that instance at validation
 * time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using RadZen.Common.Storage.Models;

namespace RadZen.Common.Storage.UI.Models;

public class RequiredIfStorageType : ValidationAttribute
{
    public StorageType StorageType { get; set; }
    
    protected override ValidationResult IsValid(object value, ValidationContext validationContext)
    {
        // Throws instead of failing validation when the attribute is used on any other model type.
        if (validationContext.ObjectType != typeof(HousekeeperStorageConfigurationModel))
            throw new NotSupportedException("Only HousekeeperStorageConfigurationModel is supported.");

        HousekeeperStorageConfigurationModel configurationModel =
            (HousekeeperStorageConfigurationModel)validationContext.ObjectInstance;

        // "Missing" means null or an empty string; any non-null value that is not a string passes.
        if (StorageType == configurationModel.StorageType
            && (value == null || (value.GetType() == typeof(string) && string.IsNullOrEmpty(value as string))))
        {
            // When ErrorMessage is set it replaces the generated text, and without a member name
            // the result is not tied to a field.
            if (string.IsNullOrEmpty(validationContext.MemberName))
                return new(ErrorMessage ?? validationContext.MemberName + " is required.");
            else
                return new(ErrorMessage ?? validationContext.MemberName + " is required.",
                    [validationContext.MemberName]);
        }
        
        return ValidationResult.Success;
    }
}
