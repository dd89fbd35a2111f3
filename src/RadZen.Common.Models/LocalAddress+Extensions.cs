/*
 * Pairs a network interface name with an IP address held as text.
 */
using System.Net;

namespace RadZen.Common.Models
{
    public class LocalAddressModel
    {
        public string InterfaceName { get; set; }
        public string IPAddress { get; set; }

        public LocalAddressModel()
        {
        }
    }
}
