namespace RadZen.Common.LicenseChecker
{
    public interface ILicenseChecker
    {
        LicenseStatusModel LicenseStatus { get; }

        /// <summary>Checks the installed licence now and again every check interval until cancelled.</summary>
        Task ExecuteAsync(CancellationToken cancellationToken);

        void CheckLicense();

        /// <summary>Stores the licence text through the configuration service and checks it.</summary>
        void SaveLicense(string license);
    }

    public class LicenseStatusModel
    {
        public bool IsLicenseValid { get; set; }
        public string LicenseMessage { get; set; }
    }
}
