/*
 * Creates, validates and reads HMAC-SHA256-signed JWTs, using the issuer, audience, lifetime and
 * passphrase from SecureTokenOptions. CreateToken puts a unique id and an issued-at claim ahead of
 * the caller's claims and signs with a key made from the passphrase's ASCII bytes. ValidateToken
 * rebuilds the same key to check signature, issuer, audience and expiry. ReadToken only decodes
 * the token without checking its signature, and pulls out the requested claim values.
 */
namespace Soltelin.Common.Services.SecureToken
{
    using System;
    using System.Collections.Generic;
    using System.IdentityModel.Tokens.Jwt;
    using System.Linq;
    using System.Security.Claims;
    using System.Text;
    using Microsoft.Extensions.Options;
    using Microsoft.IdentityModel.Tokens;
    using Soltelin.Common.Services.OptionModels;

    public class SecureTokenService : ISecureTokenService
    {
        private SecureTokenOptions options { get; set; }

        public SecureTokenService(IOptions<SecureTokenOptions> options)
        {
            this.options = options.Value;
        }

        /// <summary>
        /// Allows construction outside dependency injection from a plain options object.
        /// </summary>
        public SecureTokenService(SecureTokenOptions options)
        {
            this.options = options;
        }

        public SecureToken CreateToken(ICollection<Claim> claims)
        {
            DateTime now = DateTime.UtcNow;
            // ASCII encoding turns any non-ASCII passphrase character into '?', so creating and
            // validating must both use this same encoding for the keys to match.
            var key = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(this.options.Passphrase));
            var creds = new SigningCredentials(key, "http://www.w3.org/2001/04/xmldsig-more#hmac-sha256");

            var generatedClaims = new List<Claim>();
            generatedClaims.Add(new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()));
            // Issued-at is the Unix time in seconds of the same instant used for not-before, typed
            // as a 64-bit integer claim.
            generatedClaims.Add(new Claim(JwtRegisteredClaimNames.Iat, new DateTimeOffset(now).ToUnixTimeSeconds().ToString(), "http://www.w3.org/2001/XMLSchema#integer64"));
            generatedClaims.AddRange(claims);

            // Lifetime is read as seconds: a Lifetime of 3600 makes the token expire one hour
            // after now.
            var token = new JwtSecurityToken(
                this.options.Issuer,
                this.options.Audience,
                generatedClaims,
                now,
                now.Add(new TimeSpan(0, 0, 0, this.options.Lifetime, 0)),
                creds);

            string encodedToken = new JwtSecurityTokenHandler().WriteToken(token);

            return new SecureToken { Token = encodedToken };
        }

        public SecurityToken ValidateToken(string token)
        {
            var key = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(this.options.Passphrase));

            // No clock skew is tolerated, so a token is rejected as soon as its expiry passes.
            var param = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = key,
                ValidateIssuer = true,
                ValidIssuer = options.Issuer,
                ValidateAudience = true,
                ValidAudience = options.Audience,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.Zero
            };

            SecurityToken validatedToken;
            // Validation failures surface as exceptions from the handler; a normal return means
            // the token passed every check.
            new JwtSecurityTokenHandler().ValidateToken(token, param, out validatedToken);

            return validatedToken;
        }

        public IDictionary<string, string> ReadToken(string token, ICollection<string> claimTypes)
        {
            var claimDictionary = new Dictionary<string, string>();
            var generatedToken = new JwtSecurityTokenHandler().ReadJwtToken(token);

            foreach (string claimType in claimTypes)
            {
                // Only the first claim of each type is taken, and a missing type throws rather
                // than leaving that key out.
                var claim = generatedToken.Claims.Where(c => c.Type == claimType).FirstOrDefault();

                if (claim != null)
                {
                    claimDictionary[claimType] = claim.Value;
                }
                else
                {
                    throw new Exception("Invalid token. Missing claim [" + claimType + "]");
                }
            }

            return claimDictionary;
        }
    }
}
