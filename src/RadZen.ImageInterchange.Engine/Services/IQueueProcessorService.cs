/*
 * The contract a queue processor meets: process one entry with its parsed DICOM file, keep its own
 * configuration and status, run housekeeping, and turn a processing exception into an error
 * notification. The two sub-interfaces add no members and only tell processor kinds apart by type.
 */
using Dicom;
using RadZen.ImageInterchange.Models;

namespace RadZen.ImageInterchange.Engine.Services
{
    /// <summary>A queue processor: handles one queue entry's DICOM file.</summary>
    public interface IQueueProcessorService
    {
        void Configure();
        IQueueProcessorConfigurationModel GetConfiguration();
        IQueueProcessorStatusModel GetStatus();
        Task Housekeeping();
        Task ProcessEntry(QueueEntryModel queueEntry, DicomFile dicomFile);
        void SaveConfiguration(IQueueProcessorConfigurationModel model);
        ErrorNotificationModel HandleError(QueueEntryModel entry, Exception e);
    }

    public interface IClinikoProcessorService : IQueueProcessorService
    {
    }

    public interface IImageExportProcessorService : IQueueProcessorService
    {
    }
}
