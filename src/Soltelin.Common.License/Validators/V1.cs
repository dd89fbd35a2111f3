/*
 * Checks a license string made of JSON text, a dot, then a Base64 RSA signature, against a public
 * key given as JSON. Each CheckSignature call builds a fresh RSA provider through GetRSA, splits
 * the text, hashes the JSON part and verifies the signature. license is filled only when the
 * signature matches.
 */
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Soltelin.Common.License.Validators
{
    public class V1 : ILicenseValidator
    {
        private readonly string publicKeyString;

        public V1(string publicKeyString)
        {
            this.publicKeyString = publicKeyString;
            if (string.IsNullOrWhiteSpace(this.publicKeyString))
            {
                throw new LicenseValidationException("Public key is missing.");
            }
        }

        protected RSACryptoServiceProvider GetRSA()
        {
            var rsa = new RSACryptoServiceProvider();
            // The key text must be JSON whose Modulus and Exponent members convert to the byte
            // arrays RSAParameters expects.
            dynamic publicKey = JsonConvert.DeserializeObject(this.publicKeyString);
            var publicKeyParams = new RSAParameters();
            publicKeyParams.Modulus = publicKey.Modulus;
            publicKeyParams.Exponent = publicKey.Exponent;

            rsa.ImportParameters(publicKeyParams);
            return rsa;
        }

        public bool CheckSignature(string licenseContent, out dynamic license)
        {
            license = null;
            var rsa = this.GetRSA();
            string licenseJson;
            string md5Hex;
            var split = licenseContent;
            // The greedy first group splits at the last dot of the first line that has one, so in
            // {"n":1.5}.c2ln the JSON keeps its 1.5 and c2ln becomes the signature.
            var regex = new Regex(@"(^.*)[.](.*?)$", RegexOptions.Multiline);
            var match = regex.Match(split);
            if (!match.Success || match.Groups.Count < 3)
            {
                throw new LicenseValidationException("License file was badly formed, should be '{JSON}.Hash'.");
            }
            licenseJson = match.Groups[1].Value;
            md5Hex = match.Groups[2].Value;
            try
            {
                // The signed data is the UTF-16 encoding of the JSON text, so the signer must hash
                // that same encoding.
                byte[] hashbytes = Encoding.Unicode.GetBytes(licenseJson);
                byte[] data = SHA256.Create().ComputeHash(hashbytes);
                byte[] sig = Convert.FromBase64String(md5Hex);
                var result = rsa.VerifyHash(data, "SHA256", sig);
                if (result)
                {
                    license = JsonConvert.DeserializeObject(licenseJson);
                }
                return result;
            }
            catch (CryptographicException)
            {
                // A CryptographicException gives false, as does a failed check, and license stays
                // null in both cases.
                return false;
            }
        }
    }
}
