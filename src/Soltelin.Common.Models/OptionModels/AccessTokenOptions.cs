/*
 * Settings for obtaining an access token: authority, client id and secret, and the requested
 * scope.
 */
namespace Soltelin.Common.Models.OptionModels
{
    public class AccessTokenOptions
    {
        public string Authority { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Scope { get; set; }
    }
}
