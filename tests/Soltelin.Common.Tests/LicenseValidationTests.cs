/*
 * Builds RSA-signed licences in the forms the validators read and checks that each faulty one is
 * refused with a message containing the expected phrase. Sign produces either a two-part V1
 * licence or a three-part header.body.signature licence. Service registers the matching public key
 * under KeyId, so one RSA pair serves both forms. The legacy Validate class is checked separately
 * with the V1 JSON key.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Soltelin.Common.License;
using Soltelin.Common.License.Options;
using Soltelin.Common.License.Services;
using Xunit;

namespace Soltelin.Common.Tests
{
    // Keys live only in memory for the run; every licence made here is refused.
    public class LicenseValidationTests
    {
        /// <summary>
        /// OtherKey signs forged licences, so their signatures fail when checked against the
        /// registered Key.
        /// </summary>
        private static readonly RSA Key = RSA.Create(2048), OtherKey = RSA.Create(2048);
        private static readonly Guid KeyId = Guid.NewGuid();

        private static string V1Key()
        {
            // Passing false exports only the public modulus and exponent, which are then written
            // as Base64 strings in a JSON object.
            var p = Key.ExportParameters(false);
            return JsonConvert.SerializeObject(new { Modulus = Convert.ToBase64String(p.Modulus), Exponent = Convert.ToBase64String(p.Exponent) });
        }

        private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        // version 3: V2 layout with a header claiming V1
        private static string Sign(int version, string body, bool forged)
        {
            var signer = forged ? OtherKey : Key;
            if (version == 1)
            {
                // V1 signs the UTF-16 bytes of the body (Encoding.Unicode), while the other forms
                // sign UTF-8; the body stays as plain text before the dot.
                return body + "." + Convert.ToBase64String(signer.SignData(Encoding.Unicode.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            // The header is the Base64 of {"V":2} for version 2 and {"V":1} otherwise. The body is
            // also Base64, but the signature covers the raw UTF-8 body bytes.
            return $"{B64("{\"V\":" + (version == 2 ? 2 : 1) + "}")}.{B64(body)}.{Convert.ToBase64String(signer.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))}";
        }

        /// <summary>
        /// Version 1 registers the JSON modulus/exponent form; any other version registers the DER
        /// SubjectPublicKeyInfo in Base64, keyed by KeyId as a string.
        /// </summary>
        private static LicenseValidatorService Service(int version) =>
            new LicenseValidatorService(Options.Create(new PublicKeyLicenseOptions
            {
                PublicKeys = new Dictionary<string, string> { [KeyId.ToString()] = version == 1 ? V1Key() : Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()) }
            }));

        [Theory]
        [InlineData(1, "{}", true, null, null, false, "not correctly signed")]
        [InlineData(2, "{}", true, null, null, false, "not correctly signed")]
        [InlineData(3, "{}", false, null, null, false, "minimum version")]
        [InlineData(1, "{\"Expires\":\"2000-01-01T00:00:00Z\"}", false, null, null, false, "has expired")]
        [InlineData(2, "{\"expires\":\"2000-01-01T00:00:00Z\"}", false, null, null, false, "has expired")]
        [InlineData(1, "{\"Components\":[\"Zip\"]}", false, "Archive", null, false, "not licensed by the license file")]
        [InlineData(2, "{\"Name\":\"x\"}", false, null, "y", false, "no parameters are defined")]
        [InlineData(1, "{\"Parameters\":{\"KeyA\":\"x\"}}", false, null, "y", false, "did not meet a parameter requirement")]
        [InlineData(2, "{}", false, null, null, true, "node locked")]
        public void ServiceRefusesSignedLicence(int version, string body, bool forged, string component, string keyA, bool lockToNic, string expected)
        {
            // A null keyA means no requirements dictionary is passed at all, which differs from
            // passing a dictionary that holds KeyA.
            var requirements = keyA == null ? null : new Dictionary<string, string> { ["KeyA"] = keyA };
            // Math.Min gives version 3 licences the V2 key form, so only their header causes the
            // refusal. The rows cover forged signatures, expiry spelt Expires for V1 and expires
            // for V2, a component the licence doesn't list (Zip against Archive), requirements
            // against a licence with no parameters or a different KeyA, and node locking.
            var ex = Assert.Throws<LicenseValidationException>(() => Service(Math.Min(version, 2)).Check(KeyId, Sign(version, body, forged), requirements, component, lockToNic));
            Assert.Contains(expected, ex.Message);
        }

        [Theory]
        [InlineData("{}.c2ln", false, "No public key is known")]
        [InlineData("{}", true, "not understood")]
        [InlineData("a.b.c.d", true, "not understood")]
        public void ServiceRefusesUnusableInput(string licence, bool keyKnown, string expected)
        {
            // A fresh Guid has no registered key. The other rows use the known key and show that
            // one-part and four-part strings are reported as not understood.
            var ex = Assert.Throws<LicenseValidationException>(() => Service(1).Check(keyKnown ? KeyId : Guid.NewGuid(), licence));
            Assert.Contains(expected, ex.Message);
        }

        [Theory]
        [InlineData(false, "{}", true, null, "not correctly signed")]
        [InlineData(false, "{\"expires\":\"2000-01-01T00:00:00Z\"}", false, null, "has expired")]
        [InlineData(false, "{\"name\":\"x\"}", false, "y", "no parameters are defined")]
        [InlineData(false, "nodot", false, null, "badly formed")]
        [InlineData(true, "{}", false, null, "Public key is missing")]
        public void LegacyValidateRefuses(bool noKey, string body, bool forged, string keyA, string expected)
        {
            var requirements = keyA == null ? null : new Dictionary<string, string> { ["KeyA"] = keyA };
            // 'nodot' is passed unsigned so the legacy parser receives a string with no separator.
            var licence = body == "nodot" ? body : Sign(1, body, forged);
            // ThrowsAny allows exception types other than LicenseValidationException. The lambda
            // also wraps the constructor, so a null key may be reported there or by Check. The
            // lowercase expires and name rows show that the legacy reader picks up those fields.
            var ex = Assert.ThrowsAny<Exception>(() => new Validate(noKey ? null : V1Key()).Check(licence, requirements));
            Assert.Contains(expected, ex.Message);
        }
    }
}
