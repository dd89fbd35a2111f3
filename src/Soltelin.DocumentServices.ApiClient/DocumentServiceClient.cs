/*
 * Converts HTML to PDF through a document service that requires a bearer token. ConvertToPdf
 * rejects empty HTML and builds a query from the output name plus any extra settings. It then
 * calls GetAccessToken, which reads the authority's discovery document to find the token endpoint
 * and requests a client-credentials token. Finally it posts the HTML with a bearer client from
 * GetClient and returns the response body as a stream. No token is cached, so every conversion
 * repeats the discovery and token requests.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using IdentityModel.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Soltelin.DocumentServices.ApiClient.OptionsModels;
using Soltelin.DocumentServices.Models;

namespace Soltelin.DocumentServices.ApiClient;

public class DocumentServiceClient : IDocumentServiceClient
{
    private readonly ILogger logger;
    private readonly IHttpClientFactory httpClientFactory;
    private readonly DocumentServiceClientOptions options;
    private readonly Uri endpointUrl;

    public DocumentServiceClient(ILogger<DocumentServiceClient> logger, IHttpClientFactory httpClientFactory, IOptions<DocumentServiceClientOptions> options)
    {
        this.logger = logger;
        this.httpClientFactory = httpClientFactory;
        this.options = options.Value;
        if (!string.IsNullOrEmpty(this.options.EndpointUrl))
        {
            this.endpointUrl = new Uri(this.options.EndpointUrl);
        }
    }

    protected HttpClient GetClient(string? accessToken = null)
    {
        var httpClient = httpClientFactory.CreateClient(GetType().Name);
        httpClient.BaseAddress = endpointUrl;
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        if (!string.IsNullOrEmpty(accessToken))
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        return httpClient;
    }

    protected async Task<string> GetAccessToken()
    {
        logger.LogDebug("Retrieving access token.");
        // A separately named client keeps token calls free of the service base address and bearer
        // header.
        var client = httpClientFactory.CreateClient("tokenRequestClient");

        var doc = await client.GetDiscoveryDocumentAsync(options.AccessToken.Authority);
        if (doc.IsError)
        {
            // Discovery and token failures surface as plain exceptions carrying the library's
            // error text.
            throw new Exception(doc.Error);
        }

        var tokenResponse = await client.RequestClientCredentialsTokenAsync(new ClientCredentialsTokenRequest
        {
            Address = doc.TokenEndpoint,
            ClientId = options.AccessToken.ClientId,
            ClientSecret = options.AccessToken.ClientSecret,
            Scope = options.AccessToken.Scope
        });
        
        if (tokenResponse.IsError)
        {
            throw new Exception(tokenResponse.Error);
        }

        return tokenResponse.AccessToken!;
    }

    public async Task<Stream> ConvertToPdf(string htmlContent, string outputFilename, GeneratePdfOptions? options = null)
    {
        // Null or empty HTML is rejected before any network call.
        if (string.IsNullOrEmpty(htmlContent))
        {
            throw new Exception("HTML document is missing.");
        }

        logger.LogDebug("Converting document to PDF.");

        // For outputFilename "My report.pdf" the query becomes outputName=My%20report.pdf; null
        // gives an empty name.
        var uri = $"/api/generate?outputName={Uri.EscapeDataString(outputFilename ?? string.Empty)}";
        if (options != null)
        {
            // This parameter shadows the options field, and whatever its ToQueryString returns is
            // appended as-is.
            uri += "&" + options.ToQueryString();
        }
        
        var accessToken = await GetAccessToken();
        var httpClient = GetClient(accessToken);
        // The HTML is sent as UTF-8 StringContent, so the request carries StringContent's default
        // media type.
        var response = await httpClient.PostAsync(uri, new StringContent(htmlContent, Encoding.UTF8));
        
        if (response.IsSuccessStatusCode)
        {
            // The caller owns the returned stream, which reads from the response content.
            return await response.Content.ReadAsStreamAsync();
        }

        throw new Exception($"Document service returned an error. {response.StatusCode}. {response.Content}");
    }
}
