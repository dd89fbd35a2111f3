/*
 * Checks a single-line license made of three dot-separated Base64 parts: a JSON header, a JSON
 * body and an RSA signature over the body. The public key is a Base64 SubjectPublicKeyInfo, and a
 * built-in default is used when null is passed. CheckSignature rejects headers whose V is below 2,
 * then verifies a PKCS#1 v1.5 SHA-256 signature over the decoded body bytes.
 */
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Soltelin.Common.License.Validators
{
    public class V2 : ILicenseValidator
    {
        private readonly string publicKeyString;        

        public V2(string publicKeyString)
        {            
            // Only null selects the built-in key; an empty or blank string still reaches the check
            // below and throws.
            this.publicKeyString = publicKeyString ?? "MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQCHffuxzPShY384Or4Zn4GWo4kAFNekdlKLar6lKHPZMSCwCK9yEFxPnz9TWl0HH3bjmNfu8Rapy55XsEJ3sMpbntf7qUNjuVq2OzFQrm8VzUoQrUlPaEBfHWRs2aRMZyGRUwSz81FGCO17fl/RG1GuydhTe6RL12cJvzAzOu/UPwIDAQAB";
            if (string.IsNullOrWhiteSpace(this.publicKeyString))
            {
                throw new LicenseValidationException("Public key is missing.");
            }
        }

        public bool CheckSignature(string licenseContent, out dynamic license)
        {
            var pubKeyData = Convert.FromBase64String(publicKeyString);
            var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(pubKeyData, out _);

            // Without Multiline, ^ and $ anchor to the whole string, so a line break in the middle
            // of the content makes the match fail.
            var r = new Regex(@"(^.*)[.](.*)[.](.*?)$");
            var m = r.Match(licenseContent);
            if (!m.Success || m.Groups.Count < 4)
            {
                throw new LicenseValidationException("License file was badly formed, should be '{JSON}.Hash'.");
            }

            var licenseHeaderStr = m.Groups[1].Value;
            var licenseBodyStr = m.Groups[2].Value;
            var licenseSignatureStr = m.Groups[3].Value;

            var licenseHeaderJsonBytes = Convert.FromBase64String(licenseHeaderStr);
            var licenseHeaderJson = Encoding.UTF8.GetString(licenseHeaderJsonBytes);
            var licenseHeader = JsonConvert.DeserializeObject<LicenseHeaderBase>(licenseHeaderJson);
            // The header eyJWIjoyfQ== decodes to {"V":2} and passes; a header with no V
            // deserializes to 0 and is rejected.
            if(licenseHeader.V < 2)
            {
                throw new LicenseValidationException("The minimum version marked license key version is 2.");
            }

            var licenseBodyBytes = Convert.FromBase64String(licenseBodyStr);
            var licenseBodyHash = SHA256.Create().ComputeHash(licenseBodyBytes);

            // license is filled before verification, so it is set even when false is returned, and
            // callers must check the result.
            license = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(licenseBodyBytes));
            var signatureBytes = Convert.FromBase64String(licenseSignatureStr);
            return rsa.VerifyHash(licenseBodyHash, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
    }
}
