/*
 * Plain types for token middleware: a validation handler contract that also receives the request
 * body, the result it returns, and settings listing token providers, each with an API version and
 * audiences that pair an audience name with a secret.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

// Token middleware types, with the members FacebookValidationHandler and the Interchange Startup use.
namespace Soltelin.Common.Middleware.Tokens
{
    public interface IValidationHandlerWithBody
    {
        /// <summary>
        /// The request body arrives as a string alongside the HttpContext and provider options.
        /// </summary>
        Task<ValidationResult> Validate(HttpContext context, TokenProviderOptions options, string contentBody);
    }

    public class ValidationResult
    {
        /// <summary>
        /// Valid, Message and Id are plain settable fields with no checks between them.
        /// </summary>
        public bool Valid { get; set; }
        public string Message { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// Claims cannot be replaced and starts empty, so a handler adds to the existing list.
        /// </summary>
        public List<Claim> Claims { get; } = new List<Claim>();
    }

    public class TokenProviderOptions
    {
    }

    public class TokenProvidersSettings
    {
        /// <summary>
        /// Null until set, for example by configuration binding.
        /// </summary>
        public List<TokenProviderSetting> Providers { get; set; }
    }

    public class TokenProviderSetting
    {
        public string Name { get; set; }
        public string APIVersion { get; set; }
        public List<TokenAudience> Audiences { get; set; }
    }

    public class TokenAudience
    {
        public string Audience { get; set; }
        public string Secret { get; set; }
    }

    public class IdentityTokenContainer
    {
        /// <summary>
        /// The lower-case property names match fields named exactly hint, client_id and id_token.
        /// </summary>
        public string hint { get; set; }
        public string client_id { get; set; }
        public string id_token { get; set; }
    }

    // The Interchange Startup only registers these; no member of them is called.
    public interface IGenerationHandler
    {
    }

    public class JwtBearerGenerationHandler : IGenerationHandler
    {
    }

    public interface ITokenClaimHandler
    {
    }

    public class AdminTokenClaimHandler : ITokenClaimHandler
    {
    }
}
