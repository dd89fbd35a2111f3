/*
 * Flattens a housekeeper schedule and a storage backend configuration into one object that a form
 * can bind to by simple property names. Each flat property reads through to the nested
 * HousekeeperConfiguration or StorageConfiguration and creates any missing nested object when
 * written. Validation runs in two layers. The first is the data annotation attributes on the flat
 * properties, where RequiredIfStorageType demands a value only for the selected backend. The
 * second is Validate, which re-checks the ranges and the selected backend's fields directly on the
 * nested objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components.Forms;
using RadZen.Common.Housekeeper.Models;
using RadZen.Common.Storage.Models;

namespace RadZen.Common.Storage.UI.Models;

public class HousekeeperStorageConfigurationModel : IValidatableObject
{
    /// <summary>
    /// Holds the run frequency and size threshold that the two flat properties below read and
    /// write.
    /// </summary>
    public HousekeeperConfigurationModel HousekeeperConfiguration { get; set; }

    [Required(ErrorMessage = @"Run frequency is required.")]
    [Range(1, 24 * 30, ErrorMessage = @"Run frequency must be between 1 and 720 hours.")]
    public int RunFrequencyHours
    {
        // Reads 0 when the nested configuration is null, and 0 is below the Range minimum, so it
        // fails validation instead of throwing.
        get => HousekeeperConfiguration?.RunFrequencyHours ?? 0;
        set
        {
            // Creating the nested object on write lets the setter work even after
            // HousekeeperConfiguration has been set to null.
            if (HousekeeperConfiguration == null)
                HousekeeperConfiguration = new();
            HousekeeperConfiguration.RunFrequencyHours = value;
        }
    }

    [Required(ErrorMessage = @"Storage size threshold is required.")]
    [Range(20, 500 * 1024, ErrorMessage = @"Storage size threshold must be between 20MB and 500MB.")]
    public long StorageSizeThresholdMB
    {
        // Same null-to-zero read as RunFrequencyHours, and 0 is below the lower bound of 20.
        get => HousekeeperConfiguration?.StorageSizeThresholdMB ?? 0L;
        set
        {
            if (HousekeeperConfiguration == null)
                HousekeeperConfiguration = new();
            HousekeeperConfiguration.StorageSizeThresholdMB = value;
        }
    }


    /// <summary>
    /// Holds the backend choice plus one nested section per backend; Validate checks only the
    /// section that matches Type.
    /// </summary>
    public StorageConfigurationModel StorageConfiguration { get; set; }
    
    [Required(ErrorMessage = @"Storage type must be selected.")]
    public StorageType StorageType
    {

        // With no StorageConfiguration this reads the enum's default value.
        get => StorageConfiguration?.Type ?? default;
        set
        {
            if (StorageConfiguration == null)
                StorageConfiguration = new();
            StorageConfiguration.Type = value;
        }
    }

    /// <summary>
    /// Required only while StorageType is File; for other types an empty path passes, but MaxLength
    /// still applies to any value present.
    /// </summary>
    [RequiredIfStorageType(StorageType = StorageType.File, ErrorMessage = @"Object storage path is required.")]
    [MaxLength(1024, ErrorMessage = @"Object storage path cannot be longer than 1024 characters.")]
    public string File_ObjectStoragePath
    {
        // The null-conditional chain gives null if either level is missing, and the required
        // checks treat null as empty.
        get => StorageConfiguration?.File?.ObjectStoragePath;
        set
        {
            if (StorageConfiguration == null)
                StorageConfiguration = new();
            
            // The second level is created separately because StorageConfiguration can exist while
            // its File section is null.
            if (StorageConfiguration.File == null)
                StorageConfiguration.File = new();

            StorageConfiguration.File.ObjectStoragePath = value;
        }
    }

    /// <summary>
    /// Required only while AmazonS3 is selected, like the other three S3 properties below.
    /// </summary>
    [RequiredIfStorageType(StorageType = StorageType.AmazonS3, ErrorMessage = @"Bucket name is required.")]
    [MaxLength(1024, ErrorMessage = @"Bucket name cannot be longer than 255 characters.")]
    public string AmazonS3_S3Bucket
    {
        get => StorageConfiguration?.AmazonS3?.S3Bucket;
        set
        {
            if (StorageConfiguration == null)
                StorageConfiguration = new();
            
            if (StorageConfiguration.AmazonS3 == null)
                StorageConfiguration.AmazonS3 = new();

            StorageConfiguration.AmazonS3.S3Bucket = value;
        }
    }

    [RequiredIfStorageType(StorageType = StorageType.AmazonS3, ErrorMessage = @"Access key is required.")]
    [MaxLength(120, ErrorMessage = @"Access key cannot be longer than 120 characters.")]
    public string AmazonS3_S3Key
    {
        get => StorageConfiguration?.AmazonS3?.S3Key;
        set
        {
            if (StorageConfiguration == null)
                StorageConfiguration = new();
            
            if (StorageConfiguration.AmazonS3 == null)
                StorageConfiguration.AmazonS3 = new();

            StorageConfiguration.AmazonS3.S3Key = value;
        }
    }

    [RequiredIfStorageType(StorageType = StorageType.AmazonS3, ErrorMessage = @"Secret key is required.")]
    [MaxLength(120, ErrorMessage = @"Secret key cannot be longer than 120 characters.")]
    public string AmazonS3_S3Secret
    {
        get => StorageConfiguration?.AmazonS3?.S3Secret;
        set
        {
            if (StorageConfiguration == null)
                StorageConfiguration = new();
            
            if (StorageConfiguration.AmazonS3 == null)
                StorageConfiguration.AmazonS3 = new();

            StorageConfiguration.AmazonS3.S3Secret = value;
        }
    }

    [RequiredIfStorageType(StorageType = StorageType.AmazonS3, ErrorMessage = @"Region is required.")]
    [MaxLength(120, ErrorMessage = @"Region cannot be longer than 120 characters.")]
    public string AmazonS3_S3Region
    {
        get => StorageConfiguration?.AmazonS3?.S3Region;
        set
        {
            if (StorageConfiguration == null)
                StorageConfiguration = new();
            
            if (StorageConfiguration.AmazonS3 == null)
                StorageConfiguration.AmazonS3 = new();

            StorageConfiguration.AmazonS3.S3Region = value;
        }
    }

    /// <summary>
    /// Required only while Azure is selected, as is the connection string below.
    /// </summary>
    [RequiredIfStorageType(StorageType = StorageType.Azure, ErrorMessage = @"Container name is required.")]
    [MaxLength(255, ErrorMessage = @"Container name cannot be longer than 255 characters.")]
    public string Azure_ContainerName
    {
        get => StorageConfiguration?.Azure?.ContainerName;
        set
        {
            if (StorageConfiguration == null)
                StorageConfiguration = new();

            if (StorageConfiguration.Azure == null)
                StorageConfiguration.Azure = new();

            StorageConfiguration.Azure.ContainerName = value;
        }
    }

    [RequiredIfStorageType(StorageType = StorageType.Azure, ErrorMessage = @"Connection string is required.")]
    [MaxLength(1024, ErrorMessage = @"Connection string cannot be longer than 1024 characters.")]
    public string Azure_ConnectionString
    {
        get => StorageConfiguration?.Azure?.ConnectionString;
        set
        {
            if (StorageConfiguration == null)
                StorageConfiguration = new();

            if (StorageConfiguration.Azure == null)
                StorageConfiguration.Azure = new();

            StorageConfiguration.Azure.ConnectionString = value;
        }
    }

    /// <summary>
    /// Pre-creates all three backend sections so that switching StorageType in a form never meets a
    /// null section.
    /// </summary>
    public HousekeeperStorageConfigurationModel()
    {
        HousekeeperConfiguration = new();
        StorageConfiguration = new()
        {
            AmazonS3 = new(),
            File = new(),
            Azure = new(),
        };
    }

    /// <summary>
    /// Dereferences HousekeeperConfiguration and StorageConfiguration directly, so both must be
    /// non-null when this runs.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        List<ValidationResult> validationResults = new();

        // For example, 0 or 721 adds an error keyed to RunFrequencyHours, while 720 (24 * 30)
        // passes.
        if (HousekeeperConfiguration.RunFrequencyHours < 1 || HousekeeperConfiguration.RunFrequencyHours > 24 * 30)
            validationResults.Add(new($"Run frequency must be between 1 and 720 hours", [nameof(RunFrequencyHours)]));

        // The upper bound is 500 * 1024 = 512000, so 19 fails and 20 passes.
        if (HousekeeperConfiguration.StorageSizeThresholdMB < 20 || HousekeeperConfiguration.StorageSizeThresholdMB > 500 * 1024)
            validationResults.Add(new("Storage size threshold must be between 20MB and 500MB.", [nameof(StorageSizeThresholdMB)]));

        // Only the section for the selected type is checked, and the other sections may hold
        // anything.
        switch (StorageConfiguration.Type)
        {
            case StorageType.File:
                // A missing section produces a result with no member names, so the error is not
                // tied to any field.
                if (StorageConfiguration.File == null)
                {
                    validationResults.Add(new("File storage configuration missing."));
                    // This break leaves the switch, which skips the field checks for the missing
                    // section.
                    break;
                }

                ValidateRequiredField(validationResults, "Object storage path", 
                    () => StorageConfiguration.File.ObjectStoragePath, 1024);
                break;
            case StorageType.AmazonS3:
                if (StorageConfiguration.AmazonS3 == null)
                {
                    validationResults.Add(new("Amazon S3 storage configuration missing."));
                    break;
                }

                // Each call adds at most one error, so an S3 setup with all four fields empty
                // yields four errors.
                ValidateRequiredField(validationResults, "AWS Region", 
                    () => StorageConfiguration.AmazonS3.S3Region, 120);
                ValidateRequiredField(validationResults, "S3 Bucket", 
                    () => StorageConfiguration.AmazonS3.S3Bucket, 1024);
                ValidateRequiredField(validationResults, "S3 Key", 
                    () => StorageConfiguration.AmazonS3.S3Key, 120);
                ValidateRequiredField(validationResults, "S3 Secret", 
                    () => StorageConfiguration.AmazonS3.S3Secret, 120);
                break;
            case StorageType.Azure:
                if (StorageConfiguration.Azure == null)
                {
                    validationResults.Add(new("Azure storage configuration missing."));
                    break;
                }

                ValidateRequiredField(validationResults, "Azure Container Name", 
                    () => StorageConfiguration.Azure.ContainerName, 255);
                ValidateRequiredField(validationResults, "Azure Connection String", 
                    () => StorageConfiguration.Azure.ConnectionString, 1024);
                break;
            // Reached for any Type other than the three handled, including enum values outside its
            // named members.
            default:
                validationResults.Add(new($"Storage type '{StorageConfiguration.Type}' is not supported.", [nameof(StorageConfiguration.Type)]));
                break;
        }
        
        return validationResults;
    }

    /// <summary>
    /// Takes the field as an expression so that it can both read the value and derive the member
    /// name for the error.
    /// </summary>
    private void ValidateRequiredField(List<ValidationResult> validationResults, string fieldLabel,
        Expression<Func<string>> field, int maxLength)
    {
        // Compiles and invokes the lambda, reading the current value on each call.
        var value = field.Compile()();
        // FieldIdentifier.Create needs a member-access lambda and names its last member, for
        // example ObjectStoragePath for the File check.
        var fieldIdentifier = FieldIdentifier.Create(field);
        var propertyName = fieldIdentifier.FieldName;
        
        // Null and empty both count as missing, while a whitespace-only value passes this check.
        if (string.IsNullOrEmpty(value))
        {
            validationResults.Add(new($"{fieldLabel} is required.", [propertyName]));
            // Returns early so that an empty value reports only "required", not a length error as
            // well.
            return;
        }

        // For example, a 121-character S3 key checked against maxLength 120 adds one error.
        if (value.Length > maxLength)
            validationResults.Add(new($"{fieldLabel} cannot be longer than {maxLength} characters.", [propertyName]));
    }
}
