/*
 * Holds appointments of either kind, through their shared interface, in one list.
 */
using System.Collections.Generic;

namespace RadZen.Common.ClinikoAPI.Models
{
    public class AppointmentList : ItemList
    {
        public ICollection<IAppointment> appointments { get; set; }
    }
}
