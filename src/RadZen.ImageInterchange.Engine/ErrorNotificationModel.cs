/*
 * Carries the details of a failed transfer for error notifications and adds two read-only display
 * strings that turn missing dates into N/A.
 */
using RadZen.Common.EmailNotifier;
using System;

namespace RadZen.ImageInterchange.Engine
{
    public class ErrorNotificationModel : IErrorNotificationModel
    {
        public string ErrorMessage { get; set; }
        public string SourceAETitle { get; set; }
        public string PatientID { get; set; }
        public string PatientName { get; set; }
        public string PatientSex { get; set; }
        public DateTime? PatientBirthDate { get; set; }

        public string PatientBirthDateFormatted
        {
            get
            {
                if (!PatientBirthDate.HasValue)
                {
                    return "N/A";
                }

                // Uses the current culture's short date pattern, so the text depends on the
                // machine's locale.
                return PatientBirthDate.Value.ToShortDateString();
            }
        }

        public DateTime? StudyDateTime { get; set; }

        public string StudyDateTimeFormatted
        {
            get
            {
                if (!StudyDateTime.HasValue)
                {
                    return "N/A";
                }

                // Joins the short date and the short time with one space, and both parts follow
                // the current culture.
                return StudyDateTime.Value.ToShortDateString() + " " + StudyDateTime.Value.ToShortTimeString();
            }
        }
    }
}
