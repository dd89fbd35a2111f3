/*
 * Renders each queued DICOM image to a JPEG in a temp folder, looks up the matching Cliniko
 * patient by trying the configured matching rules in Sequence order, and uploads the JPEG as a
 * patient attachment, first deleting same-named attachments when ReplaceExisting is set. Configure
 * copies the stored settings into the configuration field and into the shared client, and the
 * constructor calls it once. Any failure in ProcessEntry is rethrown as a NotificationException.
 * HandleError sets the destination-down flag, a successful upload clears it, and GetStatus reports
 * it. Housekeeping deletes temp files older than ten minutes.
 */
using Dicom;
using Microsoft.Extensions.Logging;
using RadZen.Common.Configuration;
using RadZen.Common.DataTransform;
using RadZen.Common.Models;
using RadZen.Common.ClinikoAPI;
using RadZen.Common.ClinikoAPI.Models;
using RadZen.ImageInterchange.Common;
using RadZen.ImageInterchange.Common.Data;
using RadZen.ImageInterchange.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RadZen.ImageInterchange.Engine.Services
{
    public class ClinikoProcessorService : QueueProcessorServiceBase, IClinikoProcessorService
    {
        private readonly ILogger<ClinikoProcessorService> logger;
        private readonly IConfigurationService configurationService;

        /// <summary>
        /// Not readonly: Configure and SaveConfiguration both replace it, and ProcessEntry reads
        /// the matching rules, ReplaceExisting, filename and description templates from whatever
        /// instance it holds at that moment.
        /// </summary>
        private ClinikoProcessorConfiguration configuration;
        private readonly DataTransformRuleEvaluator evaluator;

        /// <summary>
        /// Set true by HandleError and false after each successful upload; it is only read by
        /// GetStatus.
        /// </summary>
        private bool isDestinationDown;

        /// <summary>
        /// One client instance serves every entry; its endpoint, base path and key are assigned
        /// only in Configure.
        /// </summary>
        private readonly RadZen.Common.ClinikoAPI.ClinikoClient client;

        public ClinikoProcessorService(ILogger<ClinikoProcessorService> logger, ILogger<RadZen.Common.ClinikoAPI.ClinikoClient> clientLogger, IConfigurationService configurationService, System.Net.Http.IHttpClientFactory httpClientFactory)
        {
            this.logger = logger;
            this.configurationService = configurationService;
            client = new RadZen.Common.ClinikoAPI.ClinikoClient(clientLogger, httpClientFactory);
            evaluator = new DataTransformRuleEvaluator();

            // A migration failure is logged and does not stop construction, so the service still
            // starts with whatever GetConfig returns.
            try
            {
                configurationService.MigrateConfiguration<ClinikoProcessorConfiguration>("RadZen.DicomImageIntegrator.Common.Data.ClinikoProcessorConfiguration", "RadZen.DicomImageIntegrator.Common");
            }
            catch (Exception x)
            {
                logger.LogError(x, "Unable to migrate Cliniko Processor configuration.");
            }

            try
            {
                // TempFolder is resolved against the current directory, so the folder created here
                // depends on the working directory at construction time.
                if (!Directory.Exists(TempFolder))
                {
                    Directory.CreateDirectory(TempFolder);
                }
            }
            catch (Exception tfe)
            {
                logger.LogError(tfe, "Unable to create temp folder for Cliniko Processor Service.");
            }

            // Must run after the client is created, because Configure writes the connection
            // settings into it.
            Configure();
        }

        public override IQueueProcessorStatusModel GetStatus()
        {
            // Joins endpoint and base path with exactly one slash, e.g. "host/" and "/v1" give
            // "host/v1"; if both are null the result is "/", since a null string concatenated with
            // '/' yields "/".
            return new ClinikoProcessorStatusModel { IsDestinationDown = isDestinationDown, APIUrl = (client?.APIEndpoint?.TrimEnd('/') + '/') + (client?.APIBasePath?.TrimStart('/')) };
        }

        public override void Configure()
        {
            configuration = configurationService.GetConfig<ClinikoProcessorConfiguration>();

            client.APIEndpoint = configuration.APIEndpoint;
            client.APIBasePath = configuration.APIBasePath;
            client.APIKey = configuration.APIKey;
        }

        public override IQueueProcessorConfigurationModel GetConfiguration()
        {
            // Reads the stored configuration afresh instead of the field; null
            // PatientMatchingRules stay null in the returned model.
            var config = configurationService.GetConfig<ClinikoProcessorConfiguration>();

            return new ClinikoProcessorConfigurationModel()
            {
                APIBasePath = config.APIBasePath,
                APIEndpoint = config.APIEndpoint,
                APIKey = config.APIKey,
                UploadFilename = config.UploadFilename,
                ReplaceExisting = config.ReplaceExisting,
                UploadFileDescription = config.UploadFileDescription,
                PatientMatchingRules = config.PatientMatchingRules?.Select(r => new ClinikoPatientMatchingRuleModel(r.Sequence, r.Rule)).ToList(),
            };
        }

        public override void SaveConfiguration(IQueueProcessorConfigurationModel model)
        {
            // The model must be a ClinikoProcessorConfigurationModel; the as-cast yields null for
            // any other type and the next line then throws.
            var m = model as ClinikoProcessorConfigurationModel;

            // Both templates are validated before anything is changed, so an invalid expression
            // throws and nothing is saved.
            var validation = DataTransformRuleEvaluator.ValidateExpression(m.UploadFilename);
            if (!validation.IsValid)
            {
                throw new Exception("Upload filename is invalid. " + string.Join(' ', validation.ErrorMessages));
            }

            validation = DataTransformRuleEvaluator.ValidateExpression(m.UploadFileDescription);
            if (!validation.IsValid)
            {
                throw new Exception("Upload file description is invalid. " + string.Join(' ', validation.ErrorMessages));
            }

            // Reloads the stored configuration so settings not carried by the model are kept, then
            // overwrites the edited fields on it.
            configuration = configurationService.GetConfig<ClinikoProcessorConfiguration>();
            configuration.APIBasePath = m.APIBasePath;
            configuration.APIEndpoint = m.APIEndpoint;
            configuration.APIKey = m.APIKey;
            configuration.UploadFilename = m.UploadFilename;
            configuration.ReplaceExisting = m.ReplaceExisting;
            configuration.UploadFileDescription = m.UploadFileDescription;

            // Null rules are stored as an empty list, so ProcessEntry's loop runs no rule and the
            // entry fails with "Unable to match".
            if (m.PatientMatchingRules != null)
            {
                configuration.PatientMatchingRules = m.PatientMatchingRules.Select(r => new ClinikoPatientMatchingRule(r.Sequence, r.Rule)).ToList();
            }
            else
            {
                configuration.PatientMatchingRules = new List<ClinikoPatientMatchingRule>();
            }

            configurationService.SaveConfig(configuration);
        }

        public override async Task ProcessEntry(QueueEntryModel entry, DicomFile dicomFile)
        {
            // Declared outside the try so the catch block can pass the temp path to the
            // NotificationException.
            string tempJpegPath = null;

            try
            {
                DicomDataset dataset = dicomFile.Dataset;

                string sopInstanceUid = dataset.GetString(DicomTag.SOPInstanceUID);
                var jpegFilename = GetJpegFilename(dataset);

                // One temp file per queue entry ID; FileMode.Create overwrites the file when the
                // same entry is processed again.
                tempJpegPath = System.IO.Path.Combine(TempFolder, entry.QueueEntryID + ".jpeg");

                // The JPEG is rendered into the temp FileStream, and the returned stream stays
                // open until the upload below reads it, then the using block disposes it.
                using (var jpegStream = ImageRenderingHelper.GetImageFromDicomDataset(dicomFile.Dataset, ImageFormat.JPEG, new FileStream(tempJpegPath, FileMode.Create)))
                {
                    RadZen.Common.ClinikoAPI.Models.Patient patient = null;

                    // Perform patient searching:
                    foreach (var rule in configuration.PatientMatchingRules.OrderBy(r => r.Sequence))
                    {
                        if (rule.Rule == "patient:id")
                        {
                            logger.LogInformation("Attempting to match patient ID.");

                            var patientIdString = dataset.GetSingleValueOrDefault<String>(DicomTag.PatientID, null);

                            try
                            {
                                if (string.IsNullOrEmpty(patientIdString))
                                {
                                    throw new InvalidDataException("DICOM image is missing a Patient ID.");
                                }

                                // This rule needs a purely numeric Patient ID, e.g. "12345" looks
                                // up patient 12345, while "AB12" logs and falls through to the
                                // next rule.
                                if (!long.TryParse(patientIdString, out var patientId))
                                {
                                    throw new InvalidDataException($"DICOM Image Patient ID [{patientIdString}] is invalid.");
                                }

                                patient = await client.GetPatient(patientId);
                                break;
                            }
                            catch (RadZen.Common.ClinikoAPI.EntityNotFoundException nf)
                            {
                                logger.LogInformation("Patient record with ID [" + patientIdString + "] could not be found.");
                                continue;
                            }
                            catch (InvalidDataException dx)
                            {
                                logger.LogInformation(dx.Message);
                                continue;
                            }
                        }
                        else if (rule.Rule == "patient:id_refnumber")
                        {
                            logger.LogInformation("Attempting to match patient ID with Reference Number.");

                            var patientIdString = dataset.GetSingleValueOrDefault<String>(DicomTag.PatientID, null);

                            try
                            {
                                // NUL padding is stripped and the remaining string is sent as the
                                // old reference ID without further parsing.
                                patientIdString = patientIdString?.Replace("\0", "");

                                if (string.IsNullOrEmpty(patientIdString))
                                {
                                    throw new InvalidDataException("DICOM image is missing a Patient ID.");
                                }

                                patient = await client.GetPatientByOldReferenceId(patientIdString);
                                break;
                            }
                            catch (RadZen.Common.ClinikoAPI.EntityNotFoundException nf)
                            {
                                logger.LogInformation("Patient record with ID [" + patientIdString + "] could not be found.");
                                continue;
                            }
                            catch (InvalidDataException dx)
                            {
                                logger.LogInformation(dx.Message);
                                continue;
                            }
                        }
                        else if (rule.Rule == "patient:lastname,firstname,birthdate,gender")
                        {
                            logger.LogInformation("Attempting to match patient name, birthdate and gender");

                            var patientBirthDate = dataset.GetSingleValueOrDefault<String>(DicomTag.PatientBirthDate, null);
                            var patientNameRaw = dataset.GetSingleValueOrDefault<String>(DicomTag.PatientName, null);
                            var patientSex = dataset.GetSingleValueOrDefault<String>(DicomTag.PatientSex, null);

                            try
                            {
                                // ParsePatientName returns a five-element array; only its first
                                // two components are used for the search below.
                                var patientNameParts = !string.IsNullOrEmpty(patientNameRaw) ? ParsePatientName(patientNameRaw) : null;

                                // Birth date must be exactly yyyyMMdd, e.g. "19800315" becomes 15
                                // March 1980; any other non-empty text throws InvalidDataException
                                // from inside the conditional expression, which moves on to the
                                // next rule.
                                DateTime? birthDate = string.IsNullOrEmpty(patientBirthDate) ? null : (DateTime?)(DateTime.TryParseExact(patientBirthDate, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var parsedDob) ? parsedDob : throw new InvalidDataException($"DICOM image Patient Birth Date [{patientBirthDate}] is invalid."));
                                if(birthDate != null)
                                {
                                    // Only marks the kind as UTC; the date and time values are not
                                    // shifted.
                                    birthDate = DateTime.SpecifyKind(birthDate.Value, DateTimeKind.Utc);
                                }

                                // The name counts as missing only when both of the first two
                                // components are empty.
                                if (patientNameParts == null || (string.IsNullOrEmpty(patientNameParts[0]) && string.IsNullOrEmpty(patientNameParts[1])))
                                {
                                    throw new InvalidDataException("DICOM image is missing Patient Name.");
                                }

                                if (birthDate == null)
                                {
                                    throw new InvalidDataException("DICOM image is missing Patient Birth Date.");
                                }

                                if (string.IsNullOrEmpty(patientSex))
                                {
                                    throw new InvalidDataException("DICOM image is missing Patient Sex.");
                                }

                                // The search uses name and birth date only; sex is filtered
                                // locally below.
                                var matches = await client.FindPatientByNameBirthDate(patientNameParts[0], patientNameParts[1], birthDate.Value);

                                if (matches.patients != null)
                                {
                                    if (matches.total_entries <= 0)
                                    {
                                        throw new RadZen.Common.ClinikoAPI.EntityNotFoundException();
                                    }

                                    // Compares each result's mapped sex with the DICOM code. E.g.
                                    // three results with sexes male, female and male against
                                    // patientSex "M" give two matches, which is treated as
                                    // ambiguous and moves on to the next rule.
                                    var sexMatches = matches.patients.Where(p => MapToDicomSex(p.sex) == patientSex).ToList();


                                    if (sexMatches.Count == 1)
                                    {
                                        patient = sexMatches.First();
                                        break;
                                    }
                                    else if (sexMatches.Count > 1)
                                    {
                                        throw new InvalidDataException("DICOM image matches more than one patient record in Cliniko.");
                                    }
                                    else
                                    {
                                        throw new RadZen.Common.ClinikoAPI.EntityNotFoundException();
                                    }
                                }
                                else
                                {
                                    throw new RadZen.Common.ClinikoAPI.EntityNotFoundException();
                                }
                            }
                            catch (RadZen.Common.ClinikoAPI.EntityNotFoundException nf)
                            {
                                logger.LogInformation("Unable to find matching patient.");
                                continue;
                            }
                            catch (InvalidDataException dx)
                            {
                                logger.LogInformation(dx.Message);
                                continue;
                            }
                        }
                    }

                    // Reached after every rule has been tried; this InvalidDataException makes the
                    // catch below set the retries to zero.
                    if (patient == null)
                    {
                        throw new InvalidDataException("Unable to match DICOM image with a patient in Cliniko.");
                    }

                    // If Replace Existing is checked, remove any existing attachments for this Patient that have the same filename:
                    if (configuration.ReplaceExisting)
                    {
                        // The loop body can run up to 11 times (waitCount 10 down to 0) with
                        // one-second waits while any filename is null. If it is still null after
                        // that, nothing is deleted and the upload goes ahead anyway.
                        int waitCount = 10;
                        do
                        {
                            var listResponse = await client.ListPatientAttachmentsForPatient(patient.id);
                            if (listResponse == null || listResponse.patient_attachments == null)
                            {
                                break;
                            }

                            // If any filename is null the attachment list has not been refreshed yet,
                            // so wait a moment and try again.
                            if (listResponse.patient_attachments.Any(a => a.filename == null))
                            {
                                logger.LogInformation("Waiting for patient attachment list to refresh in Cliniko.");
                                await Task.Delay(1000);
                                waitCount--;
                                // In a do-while, continue jumps to the waitCount check rather than
                                // to the top of the body.
                                continue;
                            }

                            // Filenames are compared case-insensitively, and every matching
                            // attachment is deleted, not just the first.
                            var matchingPatientAttachment = listResponse.patient_attachments.Where(a => a.filename.ToUpperInvariant() == jpegFilename.ToUpperInvariant());
                            foreach (var pa in matchingPatientAttachment)
                            {
                                logger.LogInformation("Removing existing attachment " + jpegFilename + ".");
                                await client.DeletePatientAttachment(pa.id);
                            }

                            break;
                        } while (waitCount >= 0);
                    }

                    // Upload the image in Cliniko:
                    var response = await client.UploadPatientAttachment(patient.id, jpegFilename, jpegStream, GetAttachmentDescription(dataset));
                    logger.LogDebug($"Patient attachment uploaded successfully. patient_attachement id = {response.id}.");

                    isDestinationDown = false;

                    return;
                }
            }
            catch (Exception x)
            {
                // Data and matching problems get zero retries because retrying the same image
                // cannot change the outcome. Other errors, such as API failures, keep their retry
                // count. Every error is rethrown with the temp JPEG path and the dataset attached.
                if (x is InvalidDataException)
                {
                    logger.LogError(x.Message);
                    entry.RetriesLeft = 0;
                }

                throw new NotificationException(x.Message, x, tempJpegPath, dicomFile.Dataset);
            }
        }

        /// <summary>
        /// Always returns five elements, filled with nulls past the available components, and five
        /// nulls for empty input. Carets take precedence, e.g. "Smith^John" gives Smith, John,
        /// null, null, null. Without a caret the name is split on spaces and commas, so "Smith,
        /// John" gives Smith, an empty string, then John. Components beyond the fifth are dropped.
        /// </summary>
        private string[] ParsePatientName(string patientNameRaw)
        {
            // Remove null characters:
            var parsed = patientNameRaw?.Replace("\0", "");

            parsed = parsed?.Trim();

            string[] parts = new string[5];

            if (!string.IsNullOrEmpty(parsed))
            {
                string[] nameParts;

                // Split on caret:
                if (parsed.Contains('^'))
                {
                    nameParts = parsed.Split('^');
                }
                else
                {
                    nameParts = parsed.Split(new char[] { ' ', ',' });
                }


                for (var i = 0; i < 5; i++)
                {
                    if (i < nameParts.Length)
                    {
                        parts[i] = nameParts[i];
                    }
                    else
                    {
                        parts[i] = null;
                    }
                }
            }

            return parts;
        }

        /// <summary>
        /// Matching is case-insensitive; any non-empty value other than male or female maps to "O".
        /// Null or empty maps to an empty string, which never equals the non-empty DICOM sex
        /// required by the caller.
        /// </summary>
        private string MapToDicomSex(string sex)
        {
            var result = string.Empty;

            if (!string.IsNullOrEmpty(sex))
            {
                switch (sex.ToLower())
                {
                    case "male":
                        result = "M";
                        break;
                    case "female":
                        result = "F";
                        break;
                    default:
                        result = "O";
                        break;
                }
            }

            return result;
        }

        public override ErrorNotificationModel HandleError(QueueEntryModel entry, Exception e)
        {
            // The flag is set for every error, including patient-matching failures, before the
            // base class builds the notification.
            isDestinationDown = true;

            return base.HandleError(entry, e);
        }

        private string GetJpegFilename(DicomDataset dataset)
        {
            // When no template is configured, the filename defaults to patient name plus SOP
            // Instance UID. CleanPathElement is passed to the evaluator as a callback.
            return evaluator.Evaluate(dataset, configuration.UploadFilename ?? "${PatientName}_${SOPInstanceUID}.jpg", CleanPathElement);
        }

        private string GetAttachmentDescription(DicomDataset dataset)
        {
            // An empty or missing template yields a null description rather than evaluating an
            // empty expression.
            if (string.IsNullOrEmpty(configuration.UploadFileDescription))
            {
                return null;
            }

            return evaluator.Evaluate(dataset, configuration.UploadFileDescription);
        }

        private string TempFolder
        {
            get
            {
                return Path.Combine(Directory.GetCurrentDirectory(), "temp");
            }
        }

        public override Task Housekeeping()
        {
            var dir = new DirectoryInfo(TempFolder);

            // A missing temp folder means there is nothing to clean.
            var files = dir.Exists ? dir.GetFiles() : new FileInfo[] { };
            var now = DateTime.UtcNow;

            foreach (var file in files)
            {
                // Age is measured from the file's creation time, and files older than ten minutes
                // are deleted. A failed delete throws out of Housekeeping and skips the remaining
                // files.
                if ((now - file.CreationTimeUtc).TotalMinutes > 10)
                {
                    File.Delete(file.FullName);
                }
            }

            return Task.CompletedTask;
        }
    }
}
