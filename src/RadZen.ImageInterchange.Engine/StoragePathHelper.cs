using System;
using System.IO;

namespace RadZen.ImageInterchange.Engine
{
    public class StoragePathHelper
    {
        /// <summary>
        /// Generates image storage path from the provided entry.
        /// </summary>
        /// <param name="entry">The queue entry containing the image data.</param>
        public static string ResolveQueueEntryFilePath(Models.QueueEntryModel entry)
        {
            // The study UID becomes the directory. The result is relative unless a part is rooted,
            // in which case Path.Combine keeps only the rooted part onward.
            return Path.Combine(entry.StudyUID, entry.Filename);
        }

        /// <summary>
        /// Generates image storage path from the provided entry.
        /// </summary>
        /// <param name="entry">The queue entry containing the image data.</param>
        public static string ResolveQueueEntryFilePath(Common.Data.QueueEntry entry)
        {
            return Path.Combine(entry.StudyUID, entry.Filename);
        }

        /// <summary>
        /// Gets the full storage path to an image using the provided identifiers.
        /// </summary>
        /// <returns>
        /// The path to the image storage.
        /// </returns>
        public static string ResolveImageFilePath(string studyUID, string entryID, string instanceUID)
        {
            // Gives the same path as ResolveQueueEntryFilePath when the entry's Filename was built
            // by ResolveImageFilename.
            return Path.Combine(studyUID, ResolveImageFilename(entryID, instanceUID));
        }

        /// <summary>
        /// Gets the storage filename of an image using the provided identifiers.
        /// </summary>
        /// <returns>
        /// The filename of the stored image.
        /// </returns>
        public static string ResolveImageFilename(string entryID, string instanceUID)
        {
            // Hyphens are stripped from the entry ID. For example, entry "ab-cd" with instance
            // "1.2.3" gives "abcd_1.2.3.dcm.gz". A null entryID throws NullReferenceException.
            return $"{entryID.Replace("-", string.Empty)}_{instanceUID}.dcm.gz";
        }
    }
}
