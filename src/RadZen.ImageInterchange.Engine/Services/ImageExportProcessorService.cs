/*
 * Exports each queued DICOM file to disk, either saved as the DICOM file itself or rendered to a
 * configured image format. It can also write a metadata text file produced from a template
 * evaluated against the dataset. The constructor migrates legacy settings, loads the configuration
 * and creates one shared rule evaluator, which both builds the file names and renders the metadata
 * template. ProcessEntry resolves the format, builds both paths through GetExportFilePath, writes
 * the image and then the metadata. SaveConfiguration validates the expressions before overwriting
 * the cached configuration and persisting it, and Housekeeping hands the export folder and an age
 * limit to CleanFolder.
 */
using System.Threading.Tasks;
using Dicom;
using Dicom.Imaging;
using Microsoft.Extensions.Logging;
using RadZen.ImageInterchange.Common.Data;
using RadZen.Common.Configuration;
using RadZen.Common.DataTransform;
using RadZen.Common.Models;
using RadZen.ImageInterchange.Models;
using RadZen.Common.Storage;

namespace RadZen.ImageInterchange.Engine.Services;

public class ImageExportProcessorService : QueueProcessorServiceBase, IImageExportProcessorService
{
    private readonly ILogger<ImageExportProcessorService> logger;
    private readonly IConfigurationService configurationService;
    /// <summary>
    /// Not readonly because Configure replaces it and SaveConfiguration mutates it in place;
    /// ProcessEntry reads it on every entry, so saved changes apply to the next entry processed.
    /// </summary>
    private ImageExportProcessorConfiguration configuration;
    private readonly DataTransformRuleEvaluator evaluator;


    public ImageExportProcessorService(ILogger<ImageExportProcessorService> logger, IConfigurationService configurationService)
    {
        this.logger = logger;
        this.configurationService = configurationService;

        // Migrate old config
        try
        {
            // Runs before Configure so that GetConfig sees migrated values; a failure is only
            // logged, and construction continues with whatever GetConfig returns.
            configurationService.MigrateConfiguration<ImageExportProcessorConfiguration>("RadZen.DicomImageIntegrator.Common.Data.ImageExportProcessorConfiguration", "RadZen.DicomImageIntegrator.Common");
        }
        catch (Exception e)
        {
            logger.LogError(e, "Unable to migrate Image Export Processor configuration.");
        }

        // Must run before any other member touches configuration.
        Configure();
        evaluator = new DataTransformRuleEvaluator();
    }

    public override void Configure()
    {
        this.configuration = configurationService.GetConfig<ImageExportProcessorConfiguration>();
    }

    public override IQueueProcessorConfigurationModel GetConfiguration()
    {
        return new ImageExportProcessorConfigurationModel()
        {
            ExportImageFormat = configuration.ExportImageFormat,
            ExportFilename = configuration.ExportFilename,
            ExportPath = configuration.ExportPath,
            IsMetadataFileRequired = configuration.IsMetadataFileRequired,
            MetadataFilename = configuration.MetadataFilename,
            MetadataTemplate = configuration.MetadataTemplate,
            MaxAgeDays = configuration.MaxAgeDays
        };
    }

    public override IQueueProcessorStatusModel GetStatus()
    {
        // A new model with no values set is returned on each call.
        return new ImageExportProcessorStatusModel();
    }

    public override ErrorNotificationModel? HandleError(QueueEntryModel entry, Exception e)
    {
        return base.HandleError(entry, e);
    }

    public override async Task ProcessEntry(QueueEntryModel queueEntry, DicomFile dicomFile)
    {
        // Declared outside the try so the catch can attach it to the notification; it stays null
        // if the failure happens before the path is built.
        string? imagePath = null;

        try
        {
            // Determine default image filename based on the selected image format.
            string defaultFilename = "image.jpg";
            ImageFormat format = ImageFormat.Jpeg;
            // Matching is exact and case-sensitive, so "PNG" falls to the default and gives JPEG
            // with "image.jpg".
            switch (configuration.ExportImageFormat)
            {
                case "jpeg":
                    format = ImageFormat.Jpeg;
                    defaultFilename = "image.jpg";
                    break;
                case "png":
                    format = ImageFormat.Png;
                    defaultFilename = "image.png";
                    break;
                case "bmp":
                    format = ImageFormat.Bmp;
                    defaultFilename = "image.bmp";
                    break;
                case "tiff":
                    format = ImageFormat.Tiff;
                    defaultFilename = "image.tif";
                    break;
                case "gif":
                    format = ImageFormat.Gif;
                    defaultFilename = "image.gif";
                    break;
                case "dicom":
                    format = ImageFormat.Dicom;
                    defaultFilename = "image.dcm";
                    break;
                default:
                    logger.LogWarning($"Unknown image format: {configuration.ExportImageFormat}. Defaulting to JPEG.");
                    break;
            }

            DicomDataset ds = dicomFile.Dataset;
            // A null ExportFilename falls back to the format's default name, for example
            // "image.png" for png. A template that uses no dataset values yields the same path for
            // every entry, which FileMode.Create then overwrites.
            imagePath = GetExportFilePath(configuration.ExportPath ?? "./export", configuration.ExportFilename ?? defaultFilename, ds);
            string metadataPath = GetExportFilePath(configuration.ExportPath ?? "./export", configuration.MetadataFilename ?? "metadata.txt", ds);
            
            // Ensure directory exists
            string dir = Path.GetDirectoryName(imagePath);
            // Creates any missing intermediate directories and does nothing if the directory
            // already exists.
            Directory.CreateDirectory(dir);
            
            // Compared separately from the switch, so only the exact string "dicom" saves the
            // dataset unrendered.
            if(configuration.ExportImageFormat == "dicom")
            {
                // Save the DICOM file as is.
                await dicomFile.SaveAsync(imagePath);
            }
            else
            {
                // The using block is empty; it exists only so the stream returned by the helper is
                // disposed as soon as rendering finishes.
                using (Stream fileStreamImage = ImageRenderingHelper.GetImageFromDicomDataset(dicomFile.Dataset, format, new FileStream(imagePath, FileMode.Create)))
                {
                }
            }

            // Write a metadata file if required.
            if (configuration.IsMetadataFileRequired)
            {
                // These four keys must match the extra names allowed when the template is
                // validated in SaveConfiguration; a new key needs adding in both places.
                Dictionary<string, object> extraDefinitions = new Dictionary<string, object>() {
                    { "ImagePath", imagePath },
                    { "ImageFilename", Path.GetFileName(imagePath) },
                    { "MetadataPath", metadataPath },
                    { "MetadataFilename", Path.GetFileName(metadataPath) }
                };

                using (FileStream fileStreamMetadata = new FileStream(metadataPath, FileMode.Create))
                {
                    using (StreamWriter writer = new StreamWriter(fileStreamMetadata))
                    {
                        // The third argument is null here, whereas file names are evaluated with
                        // CleanPathElement.
                        string metadataContent = evaluator.Evaluate(ds, this.configuration.MetadataTemplate, null, extraDefinitions);
                        writer.Write(metadataContent);
                    }
                }

                logger.LogDebug("Metadata written successfully to [" + metadataPath + "]");
            }

            logger.LogDebug($"Image written successfully to [" + imagePath + "].");
        }
        catch (Exception e)
        {
            // Every failure is rethrown with the image path, possibly null, and the dataset so a
            // notification can reference them.
            throw new NotificationException(e.Message, e, imagePath, dicomFile.Dataset);
        }
    }

    private string GetExportFilePath(string exportPath, string exportFilenameFormat, DicomDataset dataset)
    {
        // Evaluates the name template against the dataset, with CleanPathElement as the third
        // argument.
        string filename = this.evaluator.Evaluate(dataset, exportFilenameFormat, CleanPathElement);
        // Only the extension keeps its dot, for example "1.2.840.5.dcm" becomes "1_2_840_5.dcm".
        // GetFileNameWithoutExtension also drops any directory part the template produced.
        filename = Path.GetFileNameWithoutExtension(filename).Replace('.', '_') + Path.GetExtension(filename);

        // A relative path resolves against the current working directory, and GetFullPath then
        // normalises segments such as "./".
        if (!Path.IsPathRooted(exportPath))
        {
            exportPath = Path.Combine(Directory.GetCurrentDirectory(), exportPath);
        }

        return Path.GetFullPath(Path.Combine(exportPath, filename));
    }

    public override void SaveConfiguration(IQueueProcessorConfigurationModel model)
    {
        ImageExportProcessorConfigurationModel config = model as ImageExportProcessorConfigurationModel;

        // Validate metadata fields.
        var exportPathResult = DataTransformRuleEvaluator.ValidateExpression(config.ExportPath);
        // Every check runs before any field is assigned, so a rejected model leaves the cached and
        // stored configuration unchanged.
        if (!exportPathResult.IsValid)
        {
            throw new Exception("Export Path is not valid. " + string.Join(' ', exportPathResult.ErrorMessages));
        }

        var exportFilenameResult = DataTransformRuleEvaluator.ValidateExpression(config.ExportFilename);
        if (!exportFilenameResult.IsValid)
        {
            throw new Exception("Export Filename is not valid. " + string.Join(' ', exportFilenameResult.ErrorMessages));
        }
        
        // Metadata fields are checked only when the file is required; otherwise they are stored as
        // given.
        if(config.IsMetadataFileRequired)
        {
            if(string.IsNullOrEmpty(config.MetadataFilename))
            {
                throw new Exception("Metadata Filename must be specified.");
            }

            var metadataFilenameResult = DataTransformRuleEvaluator.ValidateExpression(config.MetadataFilename);
            if(!metadataFilenameResult.IsValid)
            {
                throw new Exception("Metadata Filename is not valid. " + string.Join(' ', metadataFilenameResult.ErrorMessages));
            }

            if(string.IsNullOrEmpty(config.MetadataTemplate))
            {
                throw new Exception("Metadata Template must be specified.");
            }

            // The template may reference the four names ProcessEntry supplies as extra
            // definitions.
            var metadataTemplateResult = DataTransformRuleEvaluator.ValidateExpression(config.MetadataTemplate, new[] { "ImagePath", "ImageFilename", "MetadataPath", "MetadataFilename" });
            if (!metadataTemplateResult.IsValid)
            {
                throw new Exception("Metadata Template is not valid. " + string.Join(' ', metadataTemplateResult.ErrorMessages));
            }
        }

        // Updating the cached object makes the new settings visible to ProcessEntry immediately,
        // before SaveConfig persists them.
        this.configuration.ExportPath = config.ExportPath;
        this.configuration.ExportFilename = config.ExportFilename;
        this.configuration.ExportImageFormat = config.ExportImageFormat;
        this.configuration.MaxAgeDays = config.MaxAgeDays;
        this.configuration.IsMetadataFileRequired = config.IsMetadataFileRequired;
        this.configuration.MetadataFilename = config.MetadataFilename;
        this.configuration.MetadataTemplate = config.MetadataTemplate;

        this.configurationService.SaveConfig(configuration);
    }

    public override async Task Housekeeping()
    {
        try
        {
            // Passed as configured, without the working-directory resolution GetExportFilePath
            // applies.
            string path = configuration.ExportPath ?? "./export";
            // A zero or negative limit means 30 days, so 0 gives 30 while 7 stays 7.
            int maxAgeDays = configuration.MaxAgeDays <= 0 ? 30 : configuration.MaxAgeDays;
            // The current local time is the reference point for the age limit.
            await CleanFolder(path, maxAgeDays, DateTime.Now);
        }
        catch (Exception e)
        {
            // Errors are only logged as warnings, so housekeeping never throws to its caller.
            logger.LogWarning(e, "Error cleaning up export files.");
        }
    }
}
