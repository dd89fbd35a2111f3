/*
 * Checks the licence text stored in configuration against the embedded public key, for component
 * "RadZen". CheckLicense stores each outcome as a new LicenseStatus. ExecuteAsync repeats the
 * check every CheckInterval until cancelled. SaveLicense stores the new text and then checks it at
 * once. Every failure becomes an invalid status rather than an exception.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RadZen.Common.Configuration;
using Soltelin.Common.License;
using Soltelin.Common.License.Options;
using Soltelin.Common.License.Services;

namespace RadZen.Common.LicenseChecker
{
    public class LicenseChecker : ILicenseChecker
    {
        /// <summary>Key id of the vendor's public key, looked up among the embedded resources of Soltelin.Common.License only.</summary>
        public static readonly Guid KeyId = new Guid("5c0f7a52-3d8e-4b6a-9e61-2f4d8c1b7a30");
        /// <summary>
        /// The component name that every check passes to the validator.
        /// </summary>
        public const string ComponentName = "RadZen";
        /// <summary>
        /// Example: a running ExecuteAsync checks at start and then again 15, 30 and 45 minutes
        /// later.
        /// </summary>
        public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(15);

        private readonly ILogger<LicenseChecker> logger;
        private readonly IConfigurationService configurationService;
        // No configured keys: the validator sees the embedded keys only.
        private readonly LicenseValidatorService validator = new LicenseValidatorService(Options.Create(new PublicKeyLicenseOptions()));

        public LicenseChecker(ILogger<LicenseChecker> logger, IConfigurationService configurationService)
        {
            this.logger = logger;
            this.configurationService = configurationService;
        }

        /// <summary>
        /// Each check replaces this with a new object rather than changing it in place, so a reader
        /// holding an older object sees a matching flag and message.
        /// </summary>
        public LicenseStatusModel LicenseStatus { get; private set; } = new LicenseStatusModel { LicenseMessage = "License has not been checked yet." };

        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                CheckLicense();
                try
                {
                    // Cancellation ends the wait early; the exception is swallowed so the while
                    // test ends the loop without throwing to the caller.
                    await Task.Delay(CheckInterval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        public void CheckLicense()
        {
            try
            {
                // Surrounding whitespace is trimmed, and null or blank text counts as no licence.
                var license = configurationService.GetConfig<LicenseConfiguration>().License?.Trim();
                if (string.IsNullOrEmpty(license))
                {
                    // This throw lands in the catch below, which sets the message "License is not
                    // valid. A license is not installed."
                    throw new LicenseValidationException("A license is not installed.");
                }

                // Nothing is read from this call's result; the licence is marked valid unless the
                // call throws.
                validator.Check(KeyId, license, componentName: ComponentName);
                LicenseStatus = new LicenseStatusModel { IsLicenseValid = true, LicenseMessage = "License is valid." };
                logger.LogInformation("License is valid.");
            }
            catch (Exception ex)
            {
                // Any exception, including a failure to read the configuration, ends as an invalid
                // status carrying the innermost exception's message.
                LicenseStatus = new LicenseStatusModel { IsLicenseValid = false, LicenseMessage = "License is not valid. " + ex.GetBaseException().Message };
                logger.LogWarning(LicenseStatus.LicenseMessage);
            }
        }

        public void SaveLicense(string license)
        {
            var config = configurationService.GetConfig<LicenseConfiguration>();
            // The text is stored as given; CheckLicense trims its own copy.
            config.License = license;
            configurationService.SaveConfig(config);
            // Runs after saving, so an invalid licence is stored anyway and the result shows only
            // in LicenseStatus. If SaveConfig throws, the exception reaches the caller and no
            // check runs.
            CheckLicense();
        }
    }
}
