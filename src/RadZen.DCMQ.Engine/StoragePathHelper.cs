using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine
{
    /// <summary>
    /// Helper methods for getting file paths.
    /// </summary>
    public class StoragePathHelper
    {
        /// <summary>
        /// Resolves the path of a file from a given queue entry model.
        /// </summary>
        /// <param name="entry">The queue entry model to get the path for.</param>
        /// <returns>The file path.</returns>
        public static string ResolveQueueEntryFilePath(QueueEntryModel entry)
        {
            // Gives a relative path, study UID folder then file name. Path.Combine throws on a
            // null part, and returns Filename alone if Filename is rooted.
            return Path.Combine(entry.StudyUID, entry.Filename);
        }

        /// <summary>
        /// Resolves the relative path of a compressed image file.
        /// </summary>
        /// <param name="studyUID">The study UID the image belongs to.</param>
        /// <param name="entryID">The ID of the queue entry.</param>
        /// <param name="instanceUID">The instance UID of the image.</param>
        /// <returns>The file path.</returns>
        public static string ResolveImageFilePath(string studyUID, string entryID, string instanceUID)
        {
            return Path.Combine(studyUID, ResolveImageFileName(entryID, instanceUID));
        }

        /// <summary>
        /// Resolves the file name of a compressed image file.
        /// </summary>
        /// <param name="entryID">The ID of the queue entry.</param>
        /// <param name="instanceUID">The instance UID of the image.</param>
        /// <returns>The file name.</returns>
        public static string ResolveImageFileName(string entryID, string instanceUID)
        {
            // Hyphens are stripped from the entry ID only. For example, "ab-12" and "1.2.3" give
            // "ab12_1.2.3.dcm.gz". A null entryID throws here.
            return entryID.Replace("-", string.Empty) + "_" + instanceUID + ".dcm.gz";
        }

        /// <summary>
        /// Gets and ensures the existance of the temp folder (of the current app launch folder).
        /// </summary>
        /// <returns>The full path of the temp folder.</returns>
        public static string GetTempFolderPath()
        {
            // Uses the process's current directory, which can differ from the executable's folder
            // if the working directory was changed.
            string tempFolder = Path.Combine(Directory.GetCurrentDirectory(), "temp");
            if (!Directory.Exists(tempFolder))
                Directory.CreateDirectory(tempFolder);

            return tempFolder;
        }
    }
}
