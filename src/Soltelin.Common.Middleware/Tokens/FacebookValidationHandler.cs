/*
 * Validates a Facebook user access token carried in a JSON request body and turns it into a
 * ValidationResult with claims. Validate reads the body, checks the optional hint, and finds the
 * "Facebook" provider and the audience whose Audience equals the body's client_id. It gets an app
 * access token through the client-credentials grant, caching it per app id in a static dictionary
 * shared by every instance. The Graph API's debug_token endpoint then confirms the user token, and
 * a further call fetches first name, last name and email. Failures yield an invalid result
 * carrying the error message, unless the body was hinted, in which case the exception propagates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Soltelin.Common.Middleware.Tokens
{
    public class FacebookValidationHandler : IValidationHandlerWithBody
    {
        /// <summary>
        /// Maps app id to app access token. Being static, it is shared across all handler instances
        /// and requests; this class writes entries after a successful token request and does not
        /// remove them.
        /// </summary>
        private static ConcurrentDictionary<string, string> cachedClientAccessTokens = new ConcurrentDictionary<string, string>();

        public FacebookValidationHandler (ILoggerFactory loggerFactory, IOptions<TokenProvidersSettings> providers)
        {
            logger = loggerFactory.CreateLogger<FacebookValidationHandler>();
            this.providers = providers.Value;
        }

        // https://docs.microsoft.com/en-us/aspnet/core/security/authentication/claims?view=aspnetcore-6.0
        public async Task<ValidationResult> Validate(HttpContext context, TokenProviderOptions options, string contentBody)
        {
            var errorMessage = string.Empty;
            // These stay empty unless the matching step succeeds; nameId together with isValid
            // decides the result's Valid flag.
            string nameId = string.Empty, sub = string.Empty, given_name = string.Empty, family_name = string.Empty, email = string.Empty;
            bool isValid = false;
            bool isHinted = false;
            TokenProviderSetting provider = null;

            logger.LogDebug("Deserializing Facebook token content.");
            var identityTokenContainer = JsonConvert.DeserializeObject<IdentityTokenContainer>(contentBody);
            
            // A null, empty or whitespace hint counts as no hint, so any provider may be tried.
            if (!string.IsNullOrWhiteSpace(identityTokenContainer.hint) )
            {
                isHinted = true;
            }

            // A hinted body must name exactly "facebook", case-sensitively. This throw sits
            // outside the try, so it always reaches the caller instead of becoming an invalid
            // result.
            if ((isHinted == true) && ( identityTokenContainer.hint != "facebook" ))
            {
                throw new NotSupportedException("Requested token was not a Facebook token.");
            }

            logger.LogDebug("Validating Facebook token.");
            try
            {
                // Takes the first provider named exactly "Facebook"; the null-conditionals give
                // null when the settings or the provider list is missing.
                provider = providers?.Providers?.Where( r => r.Name == "Facebook" )?.FirstOrDefault();
                
                if (provider == null) 
                {
                    throw new Exception("Facebook provider could not be found.");
                }

                // An empty APIVersion falls back to v3.3. It is used in the app-token and
                // user-detail URLs, but not in the debug_token URL.
                string apiVersion = (String.IsNullOrEmpty(provider.APIVersion) ? "v3.3" : provider.APIVersion);

                // The audience is chosen by the client_id from the body; a null Audiences list
                // also leaves it null and leads to the throw below.
                TokenAudience audience = provider.Audiences?.Where( r => r.Audience == identityTokenContainer.client_id ).FirstOrDefault();
                if (audience == null )
                {
                    throw new Exception($"No matching audience for the token client ID [{identityTokenContainer.client_id}].");
                }

                // The app id used for the cache key and for the later app_id check is the
                // configured Audience value.
                string appId = audience.Audience;
                string clientAccessToken = null;
                if (!cachedClientAccessTokens.ContainsKey(appId))
                {
                    logger.LogDebug("Requesting for access token.");

                    string clientSecret = audience.Secret;

                    using(HttpClient http = new HttpClient())
                    {
                        var response = await http.GetAsync($"https://graph.facebook.com/{apiVersion}/oauth/access_token?client_id={appId}&client_secret={clientSecret}&grant_type=client_credentials");
                        
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new Exception($"App access token request failed with {response.StatusCode}");
                        }

                        string responseContent = await response.Content.ReadAsStringAsync();
                        dynamic data = JsonConvert.DeserializeObject(responseContent);
                        // The access_token field of the JSON reply is stored under the app id, so
                        // later calls for the same app skip this request.
                        clientAccessToken = data.access_token.ToString();
                        cachedClientAccessTokens[appId] = clientAccessToken;
                    }
                }
                else 
                {
                    logger.LogDebug("Using cached access token.");
                    clientAccessToken = cachedClientAccessTokens[appId];
                }
                
                // Guards against an empty token, whether it was just fetched or read from the
                // cache.
                if (string.IsNullOrWhiteSpace(clientAccessToken))
                {
                    throw new Exception("Could not determine facebook client access token.");
                }

                logger.LogDebug("Checking access token with Facebook.");
                using(HttpClient http = new HttpClient())
                {
                    var response = await http.GetAsync($"https://graph.facebook.com/debug_token?input_token={identityTokenContainer.id_token}&access_token={clientAccessToken}");
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception($"App access token request failed with {response.StatusCode}");
                    }

                    string responseContent = await response.Content.ReadAsStringAsync();
                    dynamic data = JsonConvert.DeserializeObject(responseContent);
                    // The returned app_id is compared as a string, so a configured audience "123"
                    // matches a JSON number 123.
                    if (audience.Audience != data.data.app_id.ToString())
                    {
                        throw new Exception($"The returned app id for this token {data.data.app_id} is not the expected app id.");
                    }

                    nameId = ((string)data.data.user_id.ToString());
                    if (string.IsNullOrWhiteSpace(nameId))
                    {
                        throw new Exception("The returned user id was empty.");
                    }

                    // Builds the subject from app and user id, for example app 123 and user 456
                    // give "fb-123-456".
                    sub = $"fb-{data.data.app_id}-{data.data.user_id}";
                    // is_valid is cast to bool after nameId is set; a false value still throws, so
                    // the result stays invalid.
                    isValid = (bool)data.data.is_valid;
                    if (!isValid)
                    {
                        throw new Exception("The returned token was not marked as valid.");
                    }
                }

                logger.LogInformation($"Retrieving user details for [{nameId} ({sub})].");
                using(HttpClient http = new HttpClient())
                {
                    var response = await http.GetAsync($"https://graph.facebook.com/{apiVersion}/{nameId}?fields=id,first_name,last_name,email&access_token={clientAccessToken}");
                
                    if (!response.IsSuccessStatusCode)
                    {
                        logger.LogError($"User data request failed with {response.StatusCode}.");
                        throw new Exception($"User data request failed with {response.StatusCode}.");
                    }

                    string responseContent = await response.Content.ReadAsStringAsync();
                    dynamic data = JsonConvert.DeserializeObject(responseContent);
                    
                    // An error field in the reply only logs a warning. Names and email then stay
                    // empty, but validation still succeeds because nameId and isValid are already
                    // set.
                    if (!string.IsNullOrEmpty(data.error as string))
                    {
                        logger.LogWarning("Unable to retrieve user details. {0}", data.error as string);
                    }
                    else 
                    {
                        logger.LogDebug($"Reponse: {responseContent}");

                        // The returned id must equal the user id from debug_token; otherwise the
                        // details may belong to another user and the step fails.
                        if (data.id == nameId) 
                        {
                            given_name = (string)data.first_name;
                            family_name = (string)data.last_name;
                            email = (string)data.email;
                            logger.LogDebug($"User details retrieved successfully. first_name={data.first_name}, last_name={data.last_name}, email={data.email}");
                        }
                        else 
                        {
                            string msg = $"Mismatch in user id. [{nameId}] expected but got [{data.id}] instead.";
                            logger.LogError(msg);
                            throw new Exception(msg);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Unhinted requests swallow the error and report it through Message, with isValid
                // forced false even if set earlier. Hinted requests rethrow, so the caller sees
                // the exception.
                logger.LogError(e, "Facebook validation failed.");
                if (!isHinted)
                {
                    errorMessage = e.Message;
                    isValid = false;
                }
                else 
                {
                    throw e;
                }
            }

            // Valid needs both a non-blank nameId and isValid; a failure after nameId was set is
            // still invalid because the catch clears isValid.
            var result = new ValidationResult {
                Valid = ((!string.IsNullOrWhiteSpace(nameId)) && isValid),
                Message = errorMessage
            };

            if (result.Valid == true) 
            {
                // The result's Id is the composite subject. The claims replace null names or email
                // with empty strings, since Graph may omit those fields.
                result.Id = sub;
                result.Claims.AddRange( new List<Claim>
                    {
                        new Claim("sub", sub),
                        new Claim("nameid", nameId),
                        new Claim("token.provider", provider.Name),
                        new Claim("given_name", given_name ?? string.Empty),
                        new Claim("family_name", family_name ?? string.Empty),
                        new Claim("email", email ?? string.Empty)
                    });
            }

            // These debug lines run for invalid results as well, then logging whatever values were
            // reached before the failure.
            logger.LogDebug($"Claim [sub] = [{sub}]");
            logger.LogDebug($"Claim [nameid] = [{nameId}]");
            logger.LogDebug($"Claim [given_name] = [{given_name}]");
            logger.LogDebug($"Claim [family_name] = [{family_name}]");
            logger.LogDebug($"Claim [email] = [{email}]");
            // provider may be null here when the lookup failed in an unhinted request, hence the
            // null-conditional.
            logger.LogDebug($"Token validated successfully with {provider?.Name}.");

            return result;
        }

        private Microsoft.Extensions.Logging.ILogger<FacebookValidationHandler> logger;
        private readonly TokenProvidersSettings providers;
    }
}
