/*
 * Declares creating a SecureToken from claims, validating a token string into a SecurityToken, and
 * reading chosen claim types from a token as a name-to-value dictionary.
 */
using Microsoft.IdentityModel.Tokens;
using System.Collections.Generic;
using System.Security.Claims;
using Soltelin.Common.Services.SecureToken;
using System.IdentityModel.Tokens.Jwt;

namespace Soltelin.Common.Services
{
    public interface ISecureTokenService
    {
        SecureToken.SecureToken CreateToken(ICollection<Claim> claims);

        SecurityToken ValidateToken(string token);

        IDictionary<string, string> ReadToken(string token, ICollection<string> claimTypes);
    }
}
