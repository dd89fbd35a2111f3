/*
 * Wraps one token string, set directly or through the constructor.
 */
namespace RadZen.Common.Models
{
    public class SecureTokenModel
    {
        public string Token { get; set; }

        public SecureTokenModel() { }

        public SecureTokenModel(string token)
        {
            Token = token;
        }
    }
}
