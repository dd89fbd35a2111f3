/*
 * Configuration shared by both clients: the service base URL and the settings for requesting a
 * token.
 */
using Soltelin.Common.Models.OptionModels;

namespace Soltelin.DocumentServices.ApiClient.OptionsModels;

public class DocumentServiceClientOptions
{
    public string? EndpointUrl { get; set; }
    public AccessTokenOptions AccessToken { get; set; } = default!;
}
