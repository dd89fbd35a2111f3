/*
 * Base class for queue processor services. Subclasses supply configuration, status, processing and
 * housekeeping, while this class provides the error-notification builder and helpers for dataset
 * dates, path sanitizing and age-based folder cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Dicom;
using RadZen.ImageInterchange.Models;

namespace RadZen.ImageInterchange.Engine.Services;

public abstract class QueueProcessorServiceBase : IQueueProcessorService
{
    public abstract void Configure();

    public abstract IQueueProcessorConfigurationModel GetConfiguration();

    public abstract IQueueProcessorStatusModel GetStatus();

    public abstract Task Housekeeping();

    public abstract Task ProcessEntry(QueueEntryModel queueEntry, DicomFile dicomFile);

    public abstract void SaveConfiguration(IQueueProcessorConfigurationModel model);

    public virtual ErrorNotificationModel? HandleError(QueueEntryModel entry, Exception e)
    {
        // A notification is built only for a NotificationException once RetriesLeft is zero or
        // below; any other case returns null. Empty patient fields show as "N/A".
        if (e is NotificationException notificationException && entry.RetriesLeft <= 0)
        {
            return new ErrorNotificationModel()
            {
                ErrorMessage = e.Message,
                SourceAETitle = entry.SourceAETitle,
                PatientID = !string.IsNullOrEmpty(entry.PatientID) ? entry.PatientID : "N/A",
                PatientSex = !string.IsNullOrEmpty(entry.PatientSex) ? entry.PatientSex : "N/A",
                PatientName = !string.IsNullOrEmpty(entry.PatientName) ? entry.PatientName : "N/A",
                PatientBirthDate = GetDatasetDateTime(notificationException.Dataset, DicomTag.PatientBirthDate, DicomTag.PatientBirthTime),
                StudyDateTime = GetDatasetDateTime(notificationException.Dataset, DicomTag.StudyDate, DicomTag.StudyTime)
            };
        }

        return null;
    }

    /// <summary>
    /// A null dataset, or any exception while reading the tags, yields null.
    /// </summary>
    protected DateTime? GetDatasetDateTime(DicomDataset dataset, DicomTag dateTag, DicomTag timeTag)
    {
        DateTime? result = null;
        try
        {
            result = dataset?.GetDateTime(dateTag, timeTag);
        }
        catch (Exception)
        {
        }

        return result;
    }

    /// <summary>
    /// Trims whitespace, then leading and trailing ^, _ and - in that order. It then maps ^, comma,
    /// apostrophe and invalid path or filename characters to _ and collapses underscore runs. For
    /// example, " ^Doe^John " becomes "Doe_John".
    /// </summary>
    protected string CleanPathElement(string rawValue)
    {
        if (string.IsNullOrEmpty(rawValue))
        {
            return string.Empty;
        }

        // Trim
        string result = rawValue.Trim().Trim('^').Trim('_').Trim('-'); ;

        // Replace illegal path characters within
        result = result.Replace('^', '_').Replace(',', '_').Replace('\'', '_');

        // Replace illegal path characters
        foreach (char c in Path.GetInvalidPathChars())
        {
            result = result.Replace(c, '_');
        }

        // Replace illegal filename characters
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            result = result.Replace(c, '_');
        }

        // The loop makes at most six passes, each halving underscore runs, and stops early once
        // nothing changes; "a____b" becomes "a__b" and then "a_b".
        int i = 5;
        string temp;
        do
        {
            temp = result;
            result = result.Replace("__", "_");
            i--;
        } while (temp != result && i >= 0);

        return result;
    }

    /// <summary>
    /// Recursively deletes files created more than maxAgeDays before now, each in its own task, and
    /// keeps the folders themselves. Every level compares against the same now, so with maxAgeDays
    /// 30 a 31-day-old file is deleted but one exactly 30 days old is not. A failed delete surfaces
    /// from WhenAll.
    /// </summary>
    protected async Task CleanFolder(string path, int maxAgeDays, DateTime now)
    {
        var subtasks = new List<Task>();
        foreach (string filename in Directory.GetFiles(path))
        {
            string filePath = Path.Combine(path, Path.GetFileName(filename));
            if (now.Subtract(File.GetCreationTime(filePath)).TotalDays > maxAgeDays)
            {
                subtasks.Add(Task.Run(() =>
                {
                    File.Delete(filePath);
                }));
            }
        }

        foreach (string filename in Directory.GetDirectories(path))
        {
            subtasks.Add(CleanFolder(filename, maxAgeDays, now));
        }

        await Task.WhenAll(subtasks);
    }

}
