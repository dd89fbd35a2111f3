using System;
using System.ComponentModel.DataAnnotations;

namespace RadZen.Common.Models
{
  public class RequiredGuidAttribute : ValidationAttribute
  {
    public override bool RequiresValidationContext { get { return true; } }

    protected override ValidationResult IsValid(object value, ValidationContext validationContext)
    {
      string msg = this.ErrorMessage ?? "The " + (validationContext.DisplayName ?? validationContext.MemberName) + " field is required.";

      if(value is string)
      {
        // If string, must not be empty (null or "") and must parse to Guid
        if(string.IsNullOrEmpty(value as string) || Guid.TryParse(value as string, out Guid g) == false)
          return new ValidationResult(msg, new string[] { validationContext.MemberName });
      }
      else if(value is Guid?)
      {
        // If Guid?, must be non-null and not empty Guid
        if(value == null || (Guid?)value == Guid.Empty)
          return new ValidationResult(msg, new string[] { validationContext.MemberName });
      }
      else if(value is Guid)
      {
        // If Guid, ensure it is not empty Guid
        if((Guid)value == Guid.Empty)
          return new ValidationResult(msg, new string[] { validationContext.MemberName });
      }
      else
      {
        // Other type
        return new ValidationResult(msg, new string[] { validationContext.MemberName });
      }

      return ValidationResult.Success;
    }
  }
}
