/*
 * Flattens a housekeeper configuration and a storage configuration into one object with flat
 * properties that a form can bind to. Each flat property reads through to the nested model with
 * null-conditional access. On set, it first creates any missing nested object and then writes the
 * value. Validation runs in two layers. Attributes on the flat properties include
 * RequiredIfStorageType, which looks at the current StorageType. Validate then rechecks the ranges
 * and the required and length rules for the selected storage type directly against the nested
 * models. ValidateRequiredField reads each value through a lambda expression and uses the same
 * expression to name the field in any error.
 */
using Microsoft.AspNetCore.Components.Forms;
using RadZen.Common.Housekeeper.Models;
using RadZen.Common.Storage.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;

namespace RadZen.Common.Storage.UI.Models
{
    public class HousekeeperStorageConfigurationModel : IValidatableObject
    {
        /// <summary>
        /// The object that RunFrequencyHours and StorageSizeThresholdMB read and write. Validate
        /// dereferences it without a null check, so it must stay non-null when Validate is called.
        /// </summary>
        public HousekeeperConfigurationModel HousekeeperConfiguration { get; set; }

        [Required(ErrorMessage = "Run frequency is required.")]
        [Range(1, 720, ErrorMessage = "Run frequency must be between 1 and 720 hours.")]
        public int RunFrequencyHours { get => HousekeeperConfiguration?.RunFrequencyHours ?? 0; set
            {
                if (HousekeeperConfiguration == null)
                    HousekeeperConfiguration = new HousekeeperConfigurationModel();
                HousekeeperConfiguration.RunFrequencyHours = value;
            }
        }

        [Required(ErrorMessage = "Storage size threshold is required.")]
        [Range(20, 512000, ErrorMessage = "Storage size threshold must be between 20MB and 500MB.")]
        public long StorageSizeThresholdMB { get => HousekeeperConfiguration?.StorageSizeThresholdMB ?? 0; set
            {
                if (HousekeeperConfiguration == null)
                    HousekeeperConfiguration = new HousekeeperConfigurationModel();
                HousekeeperConfiguration.StorageSizeThresholdMB = value; 
            }
        }


        /// <summary>
        /// Holds the selected Type and one sub-model per provider. Validate dereferences it without
        /// a null check, so it must stay non-null.
        /// </summary>
        public StorageConfigurationModel StorageConfiguration { get; set; }

        [Required(ErrorMessage = "Storage type must be selected.")]
        public string StorageType { get => StorageConfiguration?.Type; set
            {
                if (StorageConfiguration == null)
                    StorageConfiguration = new StorageConfigurationModel();
                StorageConfiguration.Type = value;
            }
        }

        /// <summary>
        /// Enforced only while StorageType is exactly "File". For other types, an empty path passes
        /// the attribute check.
        /// </summary>
        [RequiredIfStorageType(StorageType = "File", ErrorMessage = "Object storage path is required.")]
        [MaxLength(1024, ErrorMessage = "Object storage path cannot be longer than 1024 characters.")]
        public string File_ObjectStoragePath { get => StorageConfiguration?.File?.ObjectStoragePath; set
            {
                if (StorageConfiguration == null)
                    StorageConfiguration = new StorageConfigurationModel();
                if (StorageConfiguration.File == null)
                    StorageConfiguration.File = new FileStorageServiceConfigurationModel();
                StorageConfiguration.File.ObjectStoragePath = value;
            }
        }

        [RequiredIfStorageType(StorageType = "S3", ErrorMessage = "Bucket name is required.")]
        [MaxLength(1024, ErrorMessage = "Bucket name cannot be longer than 255 characters.")]
        public string AmazonS3_S3Bucket { get => StorageConfiguration?.AmazonS3?.S3Bucket; set
            {
                if (StorageConfiguration == null)
                    StorageConfiguration = new StorageConfigurationModel();
                if (StorageConfiguration.AmazonS3 == null)
                    StorageConfiguration.AmazonS3 = new AmazonS3StorageConfigurationModel();

                StorageConfiguration.AmazonS3.S3Bucket = value;
            }
        }

        [RequiredIfStorageType(StorageType = "S3", ErrorMessage = "Access key is required.")]
        [MaxLength(120, ErrorMessage = "Access key cannot be longer than 120 characters.")]
        public string AmazonS3_S3Key { get => StorageConfiguration?.AmazonS3?.S3Key; set
            {
                if (StorageConfiguration == null)
                    StorageConfiguration = new StorageConfigurationModel();
                if (StorageConfiguration.AmazonS3 == null)
                    StorageConfiguration.AmazonS3 = new AmazonS3StorageConfigurationModel();

                StorageConfiguration.AmazonS3.S3Key = value;
            }
        }

        [RequiredIfStorageType(StorageType = "S3", ErrorMessage = "Secret key is required.")]
        [MaxLength(120, ErrorMessage = "Secret key cannot be longer than 120 characters.")]
        public string AmazonS3_S3Secret { get => StorageConfiguration?.AmazonS3?.S3Secret; set
            {
                if (StorageConfiguration == null)
                    StorageConfiguration = new StorageConfigurationModel();
                if (StorageConfiguration.AmazonS3 == null)
                    StorageConfiguration.AmazonS3 = new AmazonS3StorageConfigurationModel();

                StorageConfiguration.AmazonS3.S3Secret = value;
            }
        }

        [RequiredIfStorageType(StorageType = "S3", ErrorMessage = "Region is required.")]
        [MaxLength(120, ErrorMessage = "Region cannot be longer than 120 characters.")]
        public string AmazonS3_S3Region { get => StorageConfiguration?.AmazonS3?.S3Region; set
            {
                if (StorageConfiguration == null)
                    StorageConfiguration = new StorageConfigurationModel();
                if (StorageConfiguration.AmazonS3 == null)
                    StorageConfiguration.AmazonS3 = new AmazonS3StorageConfigurationModel();

                StorageConfiguration.AmazonS3.S3Region = value;
            }
        }

        [RequiredIfStorageType(StorageType = "Azure", ErrorMessage = "Container name is required.")]
        [MaxLength(255, ErrorMessage = "Container name cannot be longer than 255 characters.")]
        public string Azure_ContainerName { get => StorageConfiguration?.Azure?.ContainerName; set
            {
                if (StorageConfiguration == null)
                    StorageConfiguration = new StorageConfigurationModel();
                if (StorageConfiguration.Azure == null)
                    StorageConfiguration.Azure = new AzureStorageConfigurationModel();

                StorageConfiguration.Azure.ContainerName = value;
            }
        }

        [RequiredIfStorageType(StorageType = "Azure", ErrorMessage = "Connection string is required.")]
        [MaxLength(1024, ErrorMessage = "Connection string cannot be longer than 1024 characters.")]
        public string Azure_ConnectionString { get => StorageConfiguration?.Azure?.ConnectionString; set
            {
                if (StorageConfiguration == null)
                    StorageConfiguration = new StorageConfigurationModel();
                if (StorageConfiguration.Azure == null)
                    StorageConfiguration.Azure = new AzureStorageConfigurationModel();

                StorageConfiguration.Azure.ConnectionString = value;
            }
        }

        /// <summary>
        /// Creates every provider sub-model up front. A new instance therefore never reaches the
        /// "configuration missing" branches in Validate, and the getters read the nested values
        /// directly.
        /// </summary>
        public HousekeeperStorageConfigurationModel()
        {
            HousekeeperConfiguration = new HousekeeperConfigurationModel();
            StorageConfiguration = new StorageConfigurationModel
            {
                AmazonS3 = new AmazonS3StorageConfigurationModel(),
                File = new FileStorageServiceConfigurationModel(),
                Azure = new AzureStorageConfigurationModel()
            };
        }

        /// <summary>
        /// Recomputes all rules from the nested models rather than the flat properties. The
        /// returned list is empty when every check passes. Errors come out in check order:
        /// frequency, threshold, then the storage fields for the selected type.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            var results = new List<ValidationResult>();

            if (HousekeeperConfiguration.RunFrequencyHours < 1 || HousekeeperConfiguration.RunFrequencyHours > 720)
            {
                results.Add(new ValidationResult("Run frequency must be between 1 and 720 hours", new[] { nameof(RunFrequencyHours) }));
            }

            // 500 * 1024 equals 512000, the same upper bound as the Range attribute on
            // StorageSizeThresholdMB.
            if (HousekeeperConfiguration.StorageSizeThresholdMB < 20 || HousekeeperConfiguration.StorageSizeThresholdMB > 500 * 1024)
            {
                results.Add(new ValidationResult("Storage size threshold must be between 20MB and 500MB.", new[] { nameof(StorageSizeThresholdMB) }));
            }

            // The comparison is case-sensitive. "file" or a null Type falls through to the
            // unsupported branch.
            if (StorageConfiguration.Type == "File")
            {
                if (StorageConfiguration.File == null)
                {
                    // This error names no member, so it is not tied to any single input.
                    results.Add(new ValidationResult("File storage configuration missing."));
                }
                else
                {
                    ValidateRequiredField(results, "Object storage path", () => StorageConfiguration.File.ObjectStoragePath, 1024);
                }
            }
            else if (StorageConfiguration.Type == "S3")
            {
                if (StorageConfiguration.AmazonS3 == null)
                {
                    results.Add(new ValidationResult("Amazon S3 storage configuration missing."));
                }
                else
                {
                    // Region, bucket, key and secret are checked in that order, and each one adds
                    // at most one error.
                    ValidateRequiredField(results, "AWS Region", () => StorageConfiguration.AmazonS3.S3Region, 120);
                    ValidateRequiredField(results, "S3 Bucket", () => StorageConfiguration.AmazonS3.S3Bucket, 1024);
                    ValidateRequiredField(results, "S3 Key", () => StorageConfiguration.AmazonS3.S3Key, 120);
                    ValidateRequiredField(results, "S3 Secret", () => StorageConfiguration.AmazonS3.S3Secret, 120);
                }
            }
            else if (StorageConfiguration.Type == "Azure")
            {
                if (StorageConfiguration.Azure == null)
                {
                    results.Add(new ValidationResult("Azure storage configuration missing."));
                }
                else
                {
                    ValidateRequiredField(results, "Azure Container Name", () => StorageConfiguration.Azure.ContainerName, 255);
                    ValidateRequiredField(results, "Azure Connection String", () => StorageConfiguration.Azure.ConnectionString, 1024);
                }
            }
            else
            {
                // Example: Type "s3" produces "Storage type 's3' is not supported." A null Type
                // produces empty quotes. The member name reported is "Type", the result of nameof
                // on the nested property.
                results.Add(new ValidationResult($"Storage type '{StorageConfiguration.Type}' is not supported.", new[] { nameof(StorageConfiguration.Type) }));
            }

            return results;
        }

        /// <summary>
        /// Compiles and invokes the expression to get the current value. A null or empty value adds
        /// a required error. A value longer than maxLength adds a length error. Whitespace-only
        /// strings pass the required test.
        /// </summary>
        private void ValidateRequiredField(List<ValidationResult> validationResults, string fieldLabel, Expression<Func<string>> field, int maxLength)
        {
            var fieldValue = field.Compile()();
            // FieldIdentifier.Create needs the lambda body to be a member access. For () =>
            // StorageConfiguration.AmazonS3.S3Key, the field name is "S3Key", not the flat
            // property name AmazonS3_S3Key.
            var fieldIdentifier = FieldIdentifier.Create(field);
            var fieldName = fieldIdentifier.FieldName;
            if (string.IsNullOrEmpty(fieldValue))
            {
                validationResults.Add(new ValidationResult($"{fieldLabel} is required.", new[] { fieldName }));
            }
            else if (fieldValue.Length > maxLength)
            {
                validationResults.Add(new ValidationResult($"{fieldLabel} cannot be longer than {maxLength} characters.", new[] { fieldName }));
            }
        }


    }
}
