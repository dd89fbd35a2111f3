/*
 * Wraps a barcode HTTP service in two operations. DecodeBarcode posts an image stream and unwraps
 * a JSON success envelope into a scan result. GetBarcodeImageUri only builds a GET address for a
 * rendered barcode and makes no request. Both read the endpoint from the options captured in the
 * constructor, and each request gets a fresh client from GetClient.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Soltelin.Common.Models;
using Soltelin.DocumentServices.ApiClient.OptionsModels;
using Soltelin.DocumentServices.Models;

namespace Soltelin.DocumentServices.ApiClient;

public class BarcodeServiceClient : IBarcodeServiceClient
{
    private readonly ILogger logger;
    private readonly IHttpClientFactory httpClientFactory;
    private DocumentServiceClientOptions options;
    private readonly Uri endpointUrl;

    public BarcodeServiceClient(ILogger<BarcodeServiceClient> logger, IHttpClientFactory httpClientFactory, IOptions<DocumentServiceClientOptions> options)
    {
        this.logger = logger;
        this.httpClientFactory = httpClientFactory;
        this.options = options.Value;
        // When EndpointUrl is empty, endpointUrl stays null, so DecodeBarcode's relative path has
        // no base address; GetBarcodeImageUri also needs EndpointUrl set.
        if (!string.IsNullOrEmpty(this.options.EndpointUrl))
        {
            this.endpointUrl = new Uri(this.options.EndpointUrl);
        }
    }

    protected HttpClient GetClient(string? accessToken = null)
    {
        // The named client is keyed by the runtime type name, so a subclass gets its own factory
        // configuration.
        var httpClient = httpClientFactory.CreateClient(GetType().Name);
        httpClient.BaseAddress = endpointUrl;
        // A new client is created per call, so this Accept header is added once rather than piling
        // up.
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        if (!string.IsNullOrEmpty(accessToken))
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        return httpClient;
    }


    public async Task<BarcodeScanResult> DecodeBarcode(Stream imageStream)
    {
        var httpClient = GetClient();
        var response = await httpClient.PostAsync("/api/barcode", new StreamContent(imageStream));
        
        if (response.IsSuccessStatusCode)
        {
            var result = JsonConvert.DeserializeObject<SuccessResult<BarcodeScanResult>>(await response.Content.ReadAsStringAsync());
            // A 2xx response can still carry Success false, and that case is thrown as an error
            // below.
            if (result!.Success)
            {
                logger.LogDebug("Successfully decoded barcode. Code: {Code}, Format: {Format}", result.Value.Text, result.Value.CodeFormat);
                return result.Value;
            }
            else
            {
                // A null Messages list is treated as empty, giving an empty error text.
                logger.LogError("Failed to decode barcode. {ErrorMessage}", string.Join("\n", result.Messages ?? new string[0]));
                throw new Exception(string.Join("\n", result.Messages ?? new string[0]));
            }
        }
        
        logger.LogError("Failed to decode barcode. {StatusCode}. {Content}", response.StatusCode, response.Content);
        throw new Exception($"{response.StatusCode}. {response.Content}");
    }

    /// <summary>
    /// For text "a b" with defaults, this gives
    /// /api/barcode?text=a%20b&amp;foreground=000000&amp;background=FFFFFF&amp;format=QR_CODE. Null
    /// text becomes empty, and the colours and format are inserted unescaped.
    /// </summary>
    public Uri GetBarcodeImageUri(string text, string fgColour = "000000", string bgColour = "FFFFFF",  string format = "QR_CODE")
        => new Uri(new Uri(this.options.EndpointUrl!), $"/api/barcode?text={Uri.EscapeDataString(text ?? string.Empty)}&foreground={fgColour}&background={bgColour}&format={format}");
}
