/*
 * Token reply that Session.Connect deserializes; expires_in is read there as seconds.
 */
#nullable disable

namespace Soltelin.Common.Integration.Models
{
    public class BearerModel
    {
        public bool success { get; set; }
        public string access_token { get; set; }
        public int expires_in { get; set; }
    }
}
