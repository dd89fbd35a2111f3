/*
 * Holds passphrase, issuer, audience and an integer lifetime for secure token handling.
 */
namespace Soltelin.Common.Services.OptionModels
{
    public class SecureTokenOptions
    {
        public string Passphrase { get; set; }
        public string Issuer { get; set; }
        public string Audience { get; set; }
        public int Lifetime { get; set; }
    }
}
