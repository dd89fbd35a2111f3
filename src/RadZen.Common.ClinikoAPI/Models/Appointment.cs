/*
 * Data shapes for appointment replies. Each list type adds one named collection to ItemList's
 * total and paging links, and property names are written in lower snake case like the reply's
 * fields.
 */
namespace RadZen.Common.ClinikoAPI.Models
{
    public interface IAppointment
    {
        DateTime starts_at { get; }
        /// <summary>
        /// These are links to other resources, not inline data; the id of each comes from
        /// LinkTo.Id.
        /// </summary>
        LinkTo conflicts { get; }
        LinkTo attendees { get; }
    }

    public class Appointment : ClinikoEntity, IAppointment
    {
        public DateTime starts_at { get; set; }
        public LinkTo conflicts { get; set; }
        public LinkTo attendees { get; set; }
    }

    public class GroupAppointmentList : ItemList
    {
        public List<Appointment> group_appointments { get; set; }
    }

    public class IndividualAppointmentList : ItemList
    {
        public List<Appointment> individual_appointments { get; set; }
    }

    public class ConflictsResult : IClinikoModel
    {
        public class Conflicts
        {
            public bool exist { get; set; }
        }

        public Conflicts conflicts { get; set; }
    }

    public class AppointmentTypeList : ItemList
    {
        public List<AppointmentType> appointment_types { get; set; }
    }

    public class AttendeeList : ItemList
    {
        /// <summary>
        /// Attendees and bookings are typed only as ClinikoEntity, so each item keeps just its id.
        /// </summary>
        public List<ClinikoEntity> attendees { get; set; }
    }

    public class BookingList : ItemList
    {
        public List<ClinikoEntity> bookings { get; set; }
    }
}
