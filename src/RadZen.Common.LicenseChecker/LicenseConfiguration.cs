/*
 * Defines the stored record holding the raw licence text that the licence checker reads and saves.
 */
using RadZen.Common.Configuration.Data;

namespace RadZen.Common.LicenseChecker
{
    public class LicenseConfiguration : ConfigurationData
    {
        public string License { get; set; }
    }
}
