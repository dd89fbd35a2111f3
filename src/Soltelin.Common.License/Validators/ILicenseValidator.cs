/*
 * Contract whose CheckSignature returns a bool for license text and outputs an untyped license
 * object.
 */
namespace Soltelin.Common.License.Validators
{
    public interface ILicenseValidator
    {
        bool CheckSignature(string licenseContent, out object license);
    }
}
