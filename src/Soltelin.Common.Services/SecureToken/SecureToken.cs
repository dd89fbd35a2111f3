/*
 * Holds an encoded token string as returned by the token service.
 */
namespace Soltelin.Common.Services.SecureToken
{
    public class SecureToken
    {
        public string Token { get; set; }
    }
}
