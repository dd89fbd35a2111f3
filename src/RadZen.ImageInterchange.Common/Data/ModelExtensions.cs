using System;

namespace RadZen.ImageInterchange.Common.Data
{
    public static class ModelExtensions
    {
        /// <summary>
        /// Mutates the entry in place and returns the same instance for chaining; null fields stay
        /// null and are not an error.
        /// </summary>
        public static QueueEntry CleanNulls(this QueueEntry entry)
        {
            // Each call resolves to the string overload below, which removes every '\0', e.g.
            // "DOE\0\0" becomes "DOE".
            entry.InstanceUID = CleanNulls(entry.InstanceUID);
            entry.SOPClassName = CleanNulls(entry.SOPClassName);
            entry.SOPClassUID = CleanNulls(entry.SOPClassUID);
            entry.PatientID = CleanNulls(entry.PatientID);
            entry.PatientName = CleanNulls(entry.PatientName);
            entry.PatientSex = CleanNulls(entry.PatientSex);
            entry.PatientBirthDate = CleanNulls(entry.PatientBirthDate);
            return entry;
        }

        /**
         * There may exist null chars ('\0' or 0x00) in tag values or file name of PACS server.
         * We need to clean these null chars before operate these strings such as retrievg available files
         */

        private static string CleanNulls(string source) => source?.Replace("\0", string.Empty);
    }
}
