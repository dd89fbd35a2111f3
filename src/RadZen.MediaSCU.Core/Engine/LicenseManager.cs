/*
 * Checks a stored license against this machine and keeps the result in a status object for callers
 * to read. The license configuration comes from the database service, and GetLicenseConfig creates
 * and saves a random installation ID the first time one is missing. CheckLicense hashes the
 * processor ID, the volume serial number of the current drive and the installation ID. It passes
 * these with the major version to the license validator, then reads customer and expiry from the
 * JSON part of the license text. GetLicenseID joins the same three hashes and the version into a
 * dotted identifier, and InstallLicense stores new license text and re-runs the check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Soltelin.Common.License;
using RadZen.MediaSCU.Data;
using RadZen.MediaSCU.Services;
using Soltelin.DependencyInjection;
using Autofac;
using Microsoft.Extensions.DependencyInjection;

namespace RadZen.MediaSCU.Engine
{
    public class LicenseManager : ILicenseManager
    {
        private readonly ILogger<LicenseManager> logger;
        private readonly IDatabaseService databaseService;
        private LicenseInfo? licenseInfo { get; set; }
        /// <summary>
        /// Mutable status written only by CheckLicense; LicenseStatus hands out copies of it.
        /// </summary>
        private readonly LicenseStatusModel licenseStatus = new LicenseStatusModel();

        public LicenseManager()
        {
            logger = ContainerManager.Instance.ApplicationContainer.Resolve<ILogger<LicenseManager>>();
            databaseService = ContainerManager.Instance.ApplicationContainer.Resolve<IDatabaseService>(); ;
        }

        public void CheckLicense()
        {
            try
            {
                var config = GetLicenseConfig();

                // A missing license goes through the LicenseValidationException handler, so its
                // message begins "License is not valid."
                if (config == null || string.IsNullOrEmpty(config.License))
                {
                    throw new LicenseValidationException("A valid license is not installed.");
                }

                var validate = new Validate();
                // The three hashes are computed exactly as in GetLicenseID, so the values
                // validated here match the identifier shown for this machine.
                var parameters = new Dictionary<string, string>
                {
                    { "KeyA", Hash(GetProcessorID()) },
                    { "KeyB", Hash(GetHardDiskID()) },
                    { "KeyC", Hash(config.InstallationID) },
                    { "Version", MediaSCUEngine.MajorVersion.ToString() },
                };

                // If Check throws LicenseValidationException, the status becomes invalid with that
                // message; any other exception is reported as unable to process the license.
                validate.Check(config.License, parameters);

                // Keeps the text up to and including the last "}" that is followed by ".", i.e.
                // the JSON object; e.g. {"Customer":"X"}.rest yields {"Customer":"X"}.
                var json = config.License.Substring(0, config.License.LastIndexOf("}.") + 1);

                licenseInfo = JsonConvert.DeserializeObject<LicenseInfo>(json);
                if (licenseInfo != null)
                {
                    licenseStatus.LicenseCustomer = licenseInfo?.Customer;
                    licenseStatus.Expires = licenseInfo?.Expires;
                }
                // Validity is set once Check returns without throwing, whether or not the JSON
                // held customer details.
                licenseStatus.IsLicenseValid = true;
                logger.LogInformation($"License is valid.");
            }
            catch (LicenseValidationException ex)
            {
                licenseStatus.IsLicenseValid = false;
                licenseStatus.LicenseMessage = "License is not valid. " + ex.GetBaseException().Message;
                logger.LogCritical("License is not valid. " + ex.GetBaseException().Message);
            }
            catch (Exception ex)
            {
                licenseStatus.IsLicenseValid = false;
                licenseStatus.LicenseMessage = "Unable to process the license. " + ex.GetBaseException().Message;
                logger.LogError(ex.GetBaseException().Message);
            }
        }

        public string GetLicenseID()
        {
            var licenseConfig = GetLicenseConfig();
            // create and return the license ID from the hashed hdd + cpu + installationID + version
            var cpuHash = Hash(GetProcessorID());
            var hddHash = Hash(GetHardDiskID());
            var insIDHash = Hash(licenseConfig.InstallationID);
            // Produces "<cpu hash>.<disk hash>.<installation hash>.<major version>".
            return $"{cpuHash}.{hddHash}.{insIDHash}.{MediaSCUEngine.MajorVersion}";
        }

        public LicenseConfiguration GetLicenseConfig()
        {
            var config = databaseService.GetConfig<LicenseConfiguration>();
            // The first call on a fresh configuration creates and saves a GUID, so later hashes of
            // the installation ID stay stable.
            if (string.IsNullOrEmpty(config.InstallationID))
            {
                config.InstallationID = Guid.NewGuid().ToString();
                databaseService.SaveConfig(config);
            }
            return config;
        }

        public void InstallLicense(string license)
        {
            var config = GetLicenseConfig();
            // A non-empty argument replaces the stored license; an empty one only writes when
            // nothing is stored, so passing empty never clears an installed license.
            if (string.IsNullOrEmpty(config.License) || !string.IsNullOrEmpty(license))
            {
                config.License = license;
                databaseService.SaveConfig(config);
            }

            // Validates whatever is now stored, so an empty argument simply re-checks the existing
            // license.
            CheckLicense();
        }

        private static string GetProcessorID()
        {
            string id = string.Empty;
            // Only the first processor's ID is used; the loop breaks after reading it.
            var processors = new ManagementClass("win32_processor").GetInstances();
            foreach (ManagementObject item in processors)
            {
                if (id == "")
                {
                    id = item.Properties["processorID"].Value.ToString();
                    break;
                }
            }

            return id;
        }

        private static string GetHardDiskID()
        {
            // Find the current drive letter
            var driveLetter = Directory.GetDirectoryRoot(Directory.GetCurrentDirectory());
            // Picks the logical drive whose root prefixes the current directory's root; a root of
            // D:\ matches D:\ and gives device ID "D".
            var matchingLogicalDrives = Directory.GetLogicalDrives()
                .Where(d => driveLetter.StartsWith(d));
            var cDrive = matchingLogicalDrives
                .FirstOrDefault();
            cDrive = cDrive?.Substring(0, cDrive.IndexOf(":"));

            // Falls back to C when no drive matched; the WMI key needs the letter followed by a
            // colon.
            ManagementObject dsk = new ManagementObject(@"win32_logicaldisk.deviceid=""" + (cDrive ?? "C") + @":""");
            dsk.Get();
            return dsk["VolumeSerialNumber"].ToString();
        }

        /// <summary>
        /// MD5 of the ASCII bytes, formatted by ToHexString; characters outside ASCII become '?'
        /// before hashing.
        /// </summary>
        private static string Hash(string s)
        {
            var md5 = MD5.Create();
            var ascii = new ASCIIEncoding();
            return ToHexString(md5.ComputeHash(ascii.GetBytes(s)));
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits, high nibble first (0x41 is 'A'), and adds
        /// a dash after every second byte except the last. E.g. bytes 1F A0 3C give "1FA0-3C", and
        /// a 16-byte MD5 gives eight four-digit groups.
        /// </summary>
        private static string ToHexString(byte[] bt)
        {
            string end = string.Empty;
            for (int i = 0; i < bt.Length; i++)
            {
                byte b = bt[i];
                int value = b & 0x0F;
                int value2 = ((b >> 4) & 0x0F);
                if (value2 > 9)
                {
                    end += ((char)(value2 - 10 + 0x41)).ToString();
                }
                else
                {
                    end += value2.ToString();
                }

                if (value > 9)
                {
                    end += ((char)(value - 10 + 0x41)).ToString();
                }
                else
                {
                    end += value.ToString();
                }

                if (i + 1 != bt.Length && (i + 1) % 2 == 0)
                {
                    end += "-";
                }
            }
            return end;
        }

        /// <summary>
        /// Shape of the license's JSON section; only Customer and Expires are read here.
        /// </summary>
        private class LicenseInfo
        {
            public string? Comment { get; set; }
            public string? Customer { get; set; }
            public LicenseParameters? Parameters { get; set; }
            public DateTime? Expires { get; set; }
            public string[]? Components { get; set; }
        }

        private class LicenseParameters
        {
            public string? MajorVersion { get; set; }
            public string? LicenseID { get; set; }
        }

        /// <summary>
        /// Returns a fresh copy on each read, so callers cannot change the stored status.
        /// </summary>
        public LicenseStatusModel LicenseStatus
        {
            get => new LicenseStatusModel
            {
                IsLicenseValid = licenseStatus.IsLicenseValid,
                LicenseMessage = licenseStatus.LicenseMessage,
                LicenseID = licenseStatus.LicenseID,
                LicenseCustomer = licenseStatus.LicenseCustomer,
                Expires = licenseStatus.Expires,
            };
        }

        public class LicenseStatusModel
        {
            public string? LicenseID { get; set; }
            public bool IsLicenseValid { get; set; }
            public string? LicenseMessage { get; set; }
            public string? LicenseCustomer { get; set; }
            public DateTime? Expires { get; set; }
        }
    }
}
