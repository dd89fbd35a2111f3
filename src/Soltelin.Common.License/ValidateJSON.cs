/*
 * Verifies an RSA-signed license text made of JSON, a dot, then a Base64 signature, and enforces
 * the terms inside it. The constructor settles on public key text, either from the argument or
 * from embedded resources. GetRSA builds a verifier from that key, and CheckSignature uses it to
 * check a SHA-256 hash of the JSON part, parsing the JSON only when the signature holds. Check
 * calls CheckSignature first, then tests expiry, component, parameters and adapter addresses in
 * that order. It throws LicenseException at the first failed test and otherwise returns the
 * license's parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#pragma warning disable CS0618 // Type or member is obsolete
namespace Soltelin.Common.License
{
    /// <summary>
    /// Holds only the key text, and every signature check builds a fresh RSA provider from it, so
    /// one instance can check any number of licenses.
    /// </summary>
    [Obsolete("Use LicenseValidatorService instead.")]
    public class ValidateJSON
    {
        private string _publicKeyString;

        /// <summary>
        /// A blank argument makes the constructor try each resource name in order from the assembly
        /// of the runtime type, stopping at the first that yields non-blank text; if none does it
        /// throws, so an instance never holds a blank key.
        /// </summary>
        public ValidateJSON(string publicKeyString)
        {
            string[] keyFileNames = { "public.json", "Soltelin.Common.License.public.json" };

            _publicKeyString = publicKeyString;

            var n = 0;

            while (string.IsNullOrWhiteSpace(_publicKeyString) && n < keyFileNames.Length)
            {
                // The index advances even when a resource is absent, so the loop ends after both
                // names are tried.
                using (var s = GetType().Assembly.GetManifestResourceStream(keyFileNames[n++]))
                {
                    if (s != null)
                    {
                        using var r = new StreamReader(s);
                        _publicKeyString = r.ReadToEnd();
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(_publicKeyString)) throw new Exception("Public key is missing.");
        }

        public IDictionary<string, string> Check(string licenseContent,
            IDictionary<string, string> parameterRequirements = null,
            string componentName = null, bool lockToNIC = false)
        {
            if (!CheckSignature(licenseContent, out var license))
                throw new LicenseException("License is not correctly signed and is therefore invalid.");

            // The empty culture name gives the invariant culture, so the expiry text parses the
            // same way whatever the machine's locale.
            var cInfo = CultureInfo.GetCultureInfo("");

            var expires = license.expires;

            if (expires != null)
            {
                var d = DateTime.Parse((string)expires, cInfo);

                if (d < DateTime.Now)
                    throw new LicenseException($"License has expired on {d}.");
            }

            if (componentName != null)
            {
                var components = license.components;

                if (components != null)
                {
                    // Both sides are lower-cased, so a componentName of "Reports" matches a listed
                    // "reports".
                    if (!((JArray)components).Select(c => ((string)c).ToLower()).ToList()
                        .Contains(componentName.ToLower()))
                        throw new LicenseException(
                            $"The component being license checked is not licensed by the license file.  You do not have a license to use the {componentName} component.");
                }
                else
                    throw new LicenseException(
                        "The system requires a specific component to be licensed, but the license file contains no components.");
            }

            JObject parameters = license.parameters;

            if (parameters == null && parameterRequirements != null)
                throw new LicenseException(
                    "The system has required parameters, but no parameters are defined in the license file.  The license is not valid.");


            IDictionary<string, string> parametersDictionary = null;

            if (parameters != null)
            {
                parametersDictionary = ((JToken)parameters).ToObject<Dictionary<string, string>>();

                // A required name that is absent from the license passes; only a present value
                // that differs after lower-casing throws.
                if (parameterRequirements != null)
                    foreach (var parameterName in parameterRequirements.Keys)
                        if (parametersDictionary.ContainsKey(parameterName) &&
                            parametersDictionary[parameterName].ToLower() !=
                            parameterRequirements[parameterName].ToLower())
                            throw new LicenseException(
                                $"The license file did not meet a parameter requirement. {parameterName} was expected to be {parameterRequirements[parameterName]} but was {parametersDictionary[parameterName]}.");
            }

            var nics = license.nics;

            // When lockToNIC is false, the nics list is ignored whether or not it is present.
            if (nics == null && lockToNIC)
                throw new LicenseException(
                    "The system requires a node locked license.  This file is not a valid nodelocked license file.");

            if (nics != null && lockToNIC)
            {
                var trusts = false;

                foreach (JToken nic in nics as JArray)
                {
                    // Separators are stripped because PhysicalAddress.ToString yields bare hex
                    // digits, so "00-1A-2B-3C-4D-5E" becomes "001A2B3C4D5E" and is then compared
                    // case-insensitively.
                    var licensedMAC = nic.ToString().Replace(":", "").Replace("-", "");

                    var canTrust = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.OperationalStatus == OperationalStatus.Up ||
                                    n.OperationalStatus == OperationalStatus.Down).Where(n =>
                            n.GetPhysicalAddress().ToString().ToLower() == licensedMAC.ToLower()).Any();

                    // A single licensed address found on any adapter that is up or down is enough
                    // for the license to pass.
                    trusts |= canTrust;
                }

                if (!trusts)
                {
                    // The error message lists only adapters that are currently up.
                    var macIds = NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                        n.OperationalStatus == OperationalStatus.Up).Select(n => n.GetPhysicalAddress().ToString())
                        .ToArray();

                    throw new LicenseException(
                        $"The system requires a node locked license.  The network (MAC) address of this machine differs from the one recorded in the license file. Your active MAC Addresses are {string.Join(",", macIds)}");
                }
            }

            // Null when the license has no parameters object, even if the other checks passed.
            return parametersDictionary;
        }


        protected RSACryptoServiceProvider GetRSA()
        {
            var rsa = new RSACryptoServiceProvider();

            // The key text is JSON whose Modulus and Exponent members become the RSA public
            // parameters.
            dynamic j = JsonConvert.DeserializeObject(_publicKeyString);

            var p = new RSAParameters
            {
                Modulus = j.Modulus,
                Exponent = j.Exponent
            };

            rsa.ImportParameters(p);

            return rsa;
        }

        public bool CheckSignature(string licenseContent, out dynamic license)
        {
            license = null;

            var rsa = GetRSA();

            var licenseText = licenseContent;

            // The greedy first group splits at the last dot of the matched line, so dots inside
            // the JSON stay in the JSON part; because "." never matches a newline, both parts come
            // from a single line.
            var r = new Regex(@"(^.*)[.](.*?)$", RegexOptions.Multiline);
            var rs = r.Match(licenseText);

            if (!rs.Success || rs.Groups.Count < 3)
                throw new Exception("License file was badly formed, should be '{JSON}.Hash'.");

            var jsonText = rs.Groups[1].Value;
            var base64Signature = rs.Groups[2].Value;
            try
            {
                // The hash covers the UTF-16 bytes of the JSON part, so the signer must hash the
                // same encoding.
                var data = Encoding.Unicode.GetBytes(jsonText);
                var hash = SHA256.Create().ComputeHash(data);

                // Text that is not valid Base64 raises FormatException, which reaches the caller
                // because only CryptographicException is caught.
                var signature = Convert.FromBase64String(base64Signature);

                var retval = rsa.VerifyHash(hash, "SHA256", signature);

                // On a failed verification, license stays null and the JSON is never parsed.
                if (retval) license = JsonConvert.DeserializeObject(jsonText);

                return retval;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
