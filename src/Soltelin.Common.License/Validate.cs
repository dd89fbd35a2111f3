/*
 * Obsolete entry point that loads license content and passes it, together with the stored key, to
 * a new ValidateJSON instance. The stream overload of Check reads the whole stream as text and
 * forwards to the string overload. CheckSignature reads the stream the same way but only returns
 * the boolean from the signature check. Each call builds its ValidateJSON from the current Key, so
 * a new key applies from the next call. A null stream raises LicenseException before anything is
 * read.
 */
using System.Collections.Generic;
using System.IO;
using System;

namespace Soltelin.Common.License
{
    [System.Obsolete("Use LicenseValidatorService instead.")]
    public class Validate
    {
        private string _publicKeyString;

        public string Key
        {
            // The getter is private, so callers can set the key but can never read it back.
            private get
            {
                return _publicKeyString;
            }
            set
            {
                _publicKeyString = value;
            }
        }

        public Validate(string key = null)
        {
            Key = key; 
        }


        /// <param name="licenseStream">
        /// Stream containing the license file content 
        /// </param>
        public IDictionary<string, string> Check(Stream licenseStream, IDictionary<string, string> parameterRequirements = null, string cname = null, bool lockToNIC = false)
        {
            if (licenseStream == null)
            {
                throw new LicenseException("An invalid license stream was passed, license file could not be loaded");
            }
            
            string licenseContent;

            StreamReader reader = new StreamReader(licenseStream);
            licenseContent = reader.ReadToEnd();
            // Closing the reader also closes the caller's stream, so that stream can't be reused
            // after this call.
            reader.Close();

            return Check(licenseContent, parameterRequirements, cname, lockToNIC);
        }

        public bool CheckSignature(Stream licenseStream)
        {
            if (licenseStream == null)
            {
                throw new LicenseException("An invalid license stream was passed, license file could not be loaded");
            }

            string licenseContent;

            StreamReader reader = new StreamReader(licenseStream);
            licenseContent = reader.ReadToEnd();

            ValidateJSON v = new ValidateJSON(Key);
            object obj;
            // The object returned through the out parameter is discarded; only the boolean result
            // reaches the caller.
            return v.CheckSignature(licenseContent, out obj);
        }

        /// <param name="licenseContent">
        /// String containing the license content.
        /// </param>
        public IDictionary<string, string> Check(string licenseContent, IDictionary<string, string> parameterRequirements = null, string cname = null, bool lockToNIC = false)
        {
            ValidateJSON v = new ValidateJSON(Key);
            return v.Check(licenseContent,parameterRequirements,cname,lockToNIC);
        }
    }
}
