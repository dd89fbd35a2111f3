/*
 * Contract for checking and installing a license and reading its ID, configuration and status.
 */
using RadZen.MediaSCU.Data;

namespace RadZen.MediaSCU.Engine;

public interface ILicenseManager
{
    void CheckLicense();
    string GetLicenseID();
    LicenseConfiguration GetLicenseConfig();
    void InstallLicense(string license);
    LicenseManager.LicenseStatusModel LicenseStatus { get; }
}
