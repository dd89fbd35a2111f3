/*
 * Defines the stored record that holds the settings of every DICOM server, keyed by server name.
 */
using RadZen.Common.Configuration.Data;
using RadZen.Common.DicomServer.Models;

namespace RadZen.Common.DicomServer.Data
{
    /// <summary>Stored settings of every DICOM server, by server name.</summary>
    public class DicomServerConfiguration : ConfigurationData
    {
        public Dictionary<string, ServerConfigurationModel> Servers { get; set; } = new Dictionary<string, ServerConfigurationModel>();

        public DicomServerConfiguration()
        {
            // The record name follows the class name, so renaming the class changes it.
            Name = typeof(DicomServerConfiguration).Name;
        }
    }
}
