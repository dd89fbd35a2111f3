/*
 * Makes a member required only while a named property of the same object equals a given value;
 * otherwise every value passes.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace RadZen.Common.Models
{
  public class RequiredIfAttribute : ValidationAttribute
  {
    public string Property { get; set; }

    public object RequiredValue { get; set; }

    public override bool RequiresValidationContext { get { return true; } }

    public RequiredIfAttribute(string propertyName, object requiredValue)
    {
      this.Property = propertyName;
      this.RequiredValue = requiredValue;
    }
    protected override ValidationResult IsValid(object value, ValidationContext validationContext)
    {
      // Reads that property by reflection from the instance under validation.
      object otherValue = validationContext.ObjectType.GetProperty(this.Property).GetValue(validationContext.ObjectInstance);
      // Two nulls match; otherwise Equals decides, so a boxed int 1 doesn't match 1L.
      if((otherValue == null && this.RequiredValue == null) || (otherValue != null && otherValue.Equals(this.RequiredValue)))
      {
        // Fails only null or empty strings; whitespace or 0 passes.
        if((value is string && string.IsNullOrEmpty(value as string)) || value == null)
        {
          string msg = this.ErrorMessage ?? "The " + (validationContext.DisplayName ?? validationContext.MemberName) + " field is required.";
          return new ValidationResult(msg, new string[] { validationContext.MemberName });
        }
      }

      return ValidationResult.Success;
    }
  }
}
