/*
 * Carries a token string and exposes three distinct negative integer codes as constants.
 */
namespace Soltelin.Common.Models.License
{
    public class LicenseModel
    {
        public const int NoSubscription = -1;
        public const int NoLicense = -2;
        public const int NotAuthorized = -3;

        public string Token { get; set; }
    }
}
