/*
 * Maps an appointment type as returned by the API. Each related record arrives as a link, and a
 * computed id property reads that link's Id, falling back to -1 when the link is absent.
 */
namespace RadZen.Common.ClinikoAPI.Models
{
    public class AppointmentType : ClinikoEntity
    {
        public string category { get; set; }
        public string color { get; set; }
        public int duration_in_minutes { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public bool show_in_online_bookings { get; set; }
        /// <summary>
        /// Stays 1 when the JSON omits the field, since Newtonsoft only assigns properties that are
        /// present.
        /// </summary>
        public int max_attendees { get; set; } = 1;
        public LinkTo billable_item { get; set; }
        /// <summary>
        /// Example: a type with no billable item link gives -1 here, while a present link gives its
        /// Id; the product and template ids below work the same way.
        /// </summary>
        public long billable_item_id => billable_item?.Id ?? -1;
        public LinkTo product { get; set; }
        public long product_id => product?.Id ?? -1;
        public LinkTo treatment_note_template { get; set; }
        public long treatment_note_template_id => treatment_note_template?.Id ?? -1;
        public LinkTo practitioners { get; set; } // Collection of practitioner.
    }
}
