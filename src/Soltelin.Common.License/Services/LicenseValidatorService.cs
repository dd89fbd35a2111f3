using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Soltelin.Common.License.Options;
using Soltelin.Common.License.Validators;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Soltelin.Common.License.Services
{
    public class LicenseValidatorService
    {
        readonly IOptions<PublicKeyLicenseOptions> options;

        public LicenseValidatorService(IOptions<PublicKeyLicenseOptions> options)
        {
            this.options = options;
        }

        /// <summary>
        /// Check if the specified license content is valid and return an object representing the license.
        /// </summary>
        /// <param name="keyId">The key id to load the appropriate public key</param>
        /// <param name="licenseContent">The content of the license file (not the filename)</param>
        /// <param name="parameterRequirements">A list of parameter requirements.  The license must meet the same parameters or throw a ParameterException.</param>
        /// <param name="componentName">The name of the component, i.e. Zip or Archive, this is case insensitive</param>
        /// <param name="lockToNIC">Whether or not the validation should attempt to nodelock the license.</param>
        /// <returns></returns>
        public IDictionary<string, string> Check(Guid keyId, string licenseContent, IDictionary<string, string>? parameterRequirements = null, string? componentName = null, bool lockToNIC = false)
        {
            // Copies the configured keys so that adding the embedded keys below never changes the
            // options instance. The default comparer is case-sensitive, so configured ids must use
            // the same lowercase hyphenated form that Guid.ToString() produces.
            Dictionary<string, string> publicKeys = new Dictionary<string, string>(options.Value.PublicKeys ?? new Dictionary<string, string>());
            Assembly assembly = this.GetType().Assembly;
            var resourceNames = assembly.GetManifestResourceNames();
            // The 36-character lowercase group matches Guid.ToString() output, for example
            // "0f8fad5b-d9cb-469f-a165-70867728950e", so embedded ids line up with the keyId
            // lookup.
            var r = new Regex(@"^Soltelin[.]Common[.]License[.]Keys[.]([0-9a-f-]{36})[.]txt");
            foreach (string resourceName in resourceNames)
            {
                var m = r.Match(resourceName);
                if (m.Success)
                {
                    using (var reader = new System.IO.StreamReader(assembly.GetManifestResourceStream(resourceName)))
                    {
                        // Add throws if an embedded key has the same id as a configured key or
                        // another resource.
                        publicKeys.Add(m.Groups[1].Value, reader.ReadToEnd());
                    }
                }
            }
            if (!publicKeys.ContainsKey(keyId.ToString()))
            {
                throw new LicenseValidationException($"No public key is known for license client with client key id {keyId}");
            }
            if (!CheckSignature(publicKeys[keyId.ToString()], licenseContent, out dynamic license))
            {
                throw new LicenseValidationException("License is not correctly signed and is therefore invalid.");
            }
            // Both PascalCase and lowercase property names are accepted. If there is no expiry,
            // the license never expires.
            dynamic expires = license.Expires ?? license.expires;
            if (expires != null)
            {
                // Parsed with the invariant culture so the date format does not depend on the
                // machine locale. The comparison is between instants, so the offset in the string
                // is respected.
                DateTimeOffset expiration = DateTimeOffset.Parse((string)expires, CultureInfo.InvariantCulture);
                if (expiration < DateTimeOffset.UtcNow)
                {
                    throw new LicenseValidationException($"License has expired on {expiration}.");
                }
            }
            if (componentName != null)
            {
                var components = license.Components ?? license.components;
                if (components != null)
                {
                    // Component names are compared case-insensitively.
                    if (((JArray)components).Select(c => { return ((string)c).ToLower(); }).ToList().Contains(componentName.ToLower()))
                    {
                        // Our license does contain the libary
                    }
                    else
                    {
                        throw new LicenseValidationException($"The component being license checked is not licensed by the license file.  You do not have a license to use the {componentName} component.");
                    }
                }
                else
                {
                    throw new LicenseValidationException($"The system requires a specific component to be licensed, but the license file contains no components.");
                }
            }
            JObject? jobject = license.Parameters;
            jobject ??= (JObject)license.parameters;
            if (jobject == null && parameterRequirements != null)
            {
                throw new LicenseValidationException($"The system has required parameters, but no parameters are defined in the license file.  The license is not valid.");
            }

            Dictionary<string, string>? parameters = null;
            if (jobject != null)
            {
                parameters = jobject.ToObject<Dictionary<string, string>>();
                if (parameterRequirements != null)
                {
                    foreach (var requirement in parameterRequirements.Keys)
                    {
                        // A requirement whose key is absent from the license is not enforced. Only
                        // keys present in both must match, ignoring case.
                        if (parameters.ContainsKey(requirement))
                        {
                            if (parameters[requirement].ToLower() != parameterRequirements[requirement].ToLower())
                            {
                                throw new LicenseValidationException($"The license file did not meet a parameter requirement. {requirement} was expected to be {parameterRequirements[requirement]} but was {parameters[requirement]}.");
                            }
                        }
                    }
                }
            }
            dynamic nics = license.Nics ?? license.nics;
            // The license's NIC list is checked only when lockToNIC is true. Otherwise any nics
            // entry is ignored.
            if (nics == null && lockToNIC == true)
            {
                throw new LicenseValidationException($"The system requires a node locked license.  This file is not a valid nodelocked license file.");
            }
            if (nics != null && lockToNIC == true)
            {
                bool matching = false;
                foreach (var nic in nics)
                {
                    // PhysicalAddress.ToString() yields bare hex, so separators are stripped
                    // before comparing. For example, "00-1a-2b-3c-4d-5e" becomes "001a2b3c4d5e".
                    dynamic nicAsString = nic.Value.Replace(":", string.Empty).Replace("-", string.Empty);
                    // Interfaces that are down still count, so a disconnected adapter can satisfy
                    // the lock.
                    bool match = NetworkInterface.GetAllNetworkInterfaces()
                                .Where(n => n.OperationalStatus == OperationalStatus.Up || n.OperationalStatus == OperationalStatus.Down)
                                .Any(n => n.GetPhysicalAddress().ToString().ToLower() == nicAsString.ToLower());

                    // One matching address from the license is enough.
                    matching |= match;
                }

                if (!matching)
                {
                    // The error message lists only interfaces that are up.
                    var nicsDownAndUp = NetworkInterface.GetAllNetworkInterfaces()
                                .Where(n => n.OperationalStatus == OperationalStatus.Up);
                    var nicsDownAndUpAsStrings = nicsDownAndUp.Select(n => n.GetPhysicalAddress().ToString()).ToArray<string>();
                    throw new LicenseValidationException($"The system requires a node locked license.  The network (MAC) address of this machine differs from the one recorded in the license file. Your active MAC Addresses are {string.Join(",", nicsDownAndUpAsStrings)}");
                }
            }
            // This is null when the license has no parameters block.
            return parameters;
        }

        /// <summary>
        /// Check signature verifies that the license file has not been tampered with
        /// </summary>
        /// <param name="licenseContent"></param>
        /// <returns></returns>
        /// <exception cref="LicenseValidationException"></exception>
        public bool CheckSignature(string publicKey, string licenseContent, out dynamic license)
        {
            /**
             * Types of licenses:
             * v1 license: a.b
             * - where a is the license content and b is the base64 encoded signature of the a string.
             * v2 license: a.b.c
             * - where a is the license content , b is the base64 encoded password that encrypted the license contents, and c is the signature of the a string using a combination of b (the password) and the publickey value
             */
            var v1Regex = @"^([^.]*)[.]([^.]*?)$";
            // The v1 pattern needs exactly one dot and v2 exactly two, so they never overlap. A
            // segment may be empty. Content with three or more dots is rejected.
            var v2Regex = @"^([^.]*)[.]([^.]*)[.]([^.]*?)$";
            if (Regex.IsMatch(licenseContent, v1Regex))
            {
                V1 validator = new V1(publicKey);
                return validator.CheckSignature(licenseContent, out license);
            }
            else if (Regex.IsMatch(licenseContent, v2Regex))
            {
                V2 validator = new V2(publicKey);
                return validator.CheckSignature(licenseContent, out license);
            }
            else
            {
                // The whole license content is included in the message.
                throw new LicenseValidationException($"The license format of {licenseContent} was not understood.");
            }
        }
    }
}
