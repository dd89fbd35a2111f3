/*
 * Calls an HTTP API with a bearer token that it fetches and renews on demand. SendAsync calls
 * Connect before every request, so callers need not connect first. Connect posts a KeyModel to
 * TokenRoute and keeps the returned token and expiry. The Get, Delete and Post helpers differ only
 * in the two callbacks they give SendAsync: one reshapes the prepared request, the other turns the
 * response into a typed object or a buffered stream. All calls on an instance share one HttpClient
 * and the token state.
 */
namespace Soltelin.Common.Integration;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

public class Session {
    public string TokenRoute { get; set; } = "auth/token";
    /// <summary>
    /// Seconds before the stated expiry at which Expired already turns true.
    /// </summary>
    public int ExpireBuffer { get; set; } = 60;

    private string endpoint;
    private string key;
    private string secretKey;
    private IDictionary<string, object> options;
    private string bearer;
    private DateTime expires;
    private HttpClient client = new HttpClient();

    /// <summary>
    /// The trailing slash is trimmed so joining with "/" yields one separator; an empty bearer and
    /// DateTime.MinValue make the first request fetch a token.
    /// </summary>
    public Session(string endpoint, string adminKey, string secretKey, IDictionary<string, object> options = null) {
        this.endpoint = endpoint.TrimEnd('/');
        this.key = adminKey;
        this.secretKey = secretKey;
        this.options = options;
        this.bearer = "";
        this.expires = DateTime.MinValue;
    }

    /// <summary>
    /// True when fewer than ExpireBuffer seconds remain or no token is held. Example: expires_in
    /// 3600 sets expiry to now+3600, so with the 60 second buffer renewal starts after 3540
    /// seconds.
    /// </summary>
    public bool Expired {
        get {
            return (expires - DateTime.UtcNow).TotalSeconds < ExpireBuffer
                 || string.IsNullOrWhiteSpace(bearer);
        }
    }
    public bool Connected => !Expired;
    public string Token => bearer;

    /// <summary>
    /// Lets only one Connect at a time reach the token endpoint; others wait here.
    /// </summary>
    System.Threading.SemaphoreSlim lockSemaphore = new System.Threading.SemaphoreSlim(1);
    public async Task Connect() {
        if (!Expired) return;
        await lockSemaphore.WaitAsync();
        try {
            // Checked again inside the lock: a caller that waited may find the token already
            // renewed by the one before it and skips a second request.
            if (!Expired) return;
            bearer = "";
            var model = new KeyModel(key, secretKey);
            model.Options = this.options;

            var url = String.Join("/", endpoint, TokenRoute);
            // Newtonsoft serializes the public Key, Rnd and Options properties, so the server
            // receives the HMAC and its salt, not the secret.
            var payload = JsonConvert.SerializeObject(model);
            using var response = await client.PostAsync(url, new StringContent(payload, Encoding.UTF8, "application/json"));
            // A failed status returns without throwing; bearer stays empty, Expired stays true,
            // and the next Connect tries again.
            if (!response.IsSuccessStatusCode) return;

            var bearerModel = JsonConvert.DeserializeObject<Common.Integration.Models.BearerModel>(
                                await response.Content.ReadAsStringAsync());
            if (bearerModel.success) {
                bearer = bearerModel.access_token;
                expires = DateTime.UtcNow.AddSeconds(bearerModel.expires_in);
            }
        } finally {
            lockSemaphore.Release();
        }
    }

    /// <summary>
    /// Prepares a POST to endpoint/route with the bearer header, then lets messageCallback replace
    /// the URI, method, content or headers. A non-success status throws with the status code name.
    /// The response is disposed when this method returns, so responseCallback must finish reading
    /// it first.
    /// </summary>
    public async Task<T> SendAsync<T>(string route, Action<HttpRequestMessage> messageCallback, Func<HttpResponseMessage, Task<T>> responseCallback) {
        await Connect();
        var message = new HttpRequestMessage();
        // Example: endpoint "base" and route "/items/" give "base/items".
        message.RequestUri = new Uri(String.Join("/", endpoint, route.Trim('/')));
        message.Method = HttpMethod.Post;

        message.Headers.Add("Authorization", "Bearer " + bearer);
        messageCallback(message);

        using var response = await client.SendAsync(message);
        if (!response.IsSuccessStatusCode)
            throw new Exception(response.StatusCode.ToString());

        return await responseCallback(response);
    }

    public async Task<T> GetJsonAsync<T>(string route, IDictionary<string, object> parameters = null) {
        string parameterString = "";
        // Each pair becomes key=value through String.Format, joined with "&"; for example {page:
        // 2, q: "x"} gives "page=2&q=x".
        if (parameters != null)
            parameterString = String.Join("&",
                                    parameters.Select((kvp) =>
                                        String.Format("{0}={1}", kvp.Key, kvp.Value)
                                    ).ToArray());
        return await SendAsync(route,
        (message) => {
            // Rebuilds the URI that SendAsync set so the query string can be appended.
            if (string.IsNullOrWhiteSpace(parameterString))
                message.RequestUri = new Uri(String.Join("/", endpoint, route.Trim('/')));
            else
                message.RequestUri = new Uri(String.Join("/", endpoint, route.Trim('/')) + "?" + parameterString);
            message.Method = HttpMethod.Get;
            message.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        },
        async (response) => {
            return JsonConvert.DeserializeObject<T>(
                await response.Content.ReadAsStringAsync());
        });
    }
    public async Task<System.IO.Stream> GetContentAsync(string route, IDictionary<string, object> parameters = null) {
        string parameterString = "";
        if (parameters != null)
            parameterString = String.Join("&",
                                    parameters.Select((kvp) =>
                                        String.Format("{0}={1}", kvp.Key, kvp.Value)
                                    ).ToArray());
        return await SendAsync(route,
            (message) => {
                if (string.IsNullOrWhiteSpace(parameterString))
                    message.RequestUri = new Uri(String.Join("/", endpoint, route.Trim('/')));
                else
                    message.RequestUri = new Uri(String.Join("/", endpoint, route.Trim('/')) + "?" + parameterString);
                message.Method = HttpMethod.Get;
                message.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            },
            async (response) => {
                var memStream = new System.IO.MemoryStream();
                await response.Content.CopyToAsync(memStream);
                // The body is copied into memory and rewound to position 0 because the response is
                // disposed once SendAsync returns; the caller owns the stream.
                memStream.Seek(0, System.IO.SeekOrigin.Begin);
                return (System.IO.Stream)memStream;
            });
    }

    public async Task<T> DeleteJsonAsync<T>(string route, IDictionary<string, object> parameters = null) {
        string parameterString = "";
        if (parameters != null)
            parameterString = String.Join("&",
                                    parameters.Select((kvp) =>
                                        String.Format("{0}={1}", kvp.Key, kvp.Value)
                                    ).ToArray());
        return await SendAsync(route,
        (message) => {
            if (string.IsNullOrWhiteSpace(parameterString))
                message.RequestUri = new Uri(String.Join("/", endpoint, route.Trim('/')));
            else
                message.RequestUri = new Uri(String.Join("/", endpoint, route.Trim('/')) + "?" + parameterString);
            message.Method = HttpMethod.Delete;
            message.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        },
        async (response) => {
            return JsonConvert.DeserializeObject<T>(
                await response.Content.ReadAsStringAsync());
        });
    }

    public async Task<T> PostJsonAsync<T>(string route, object payload = null) {
        // A null payload is sent as an empty JSON object, "{}".
        if(payload == null) payload = new {};
        return await SendAsync(route,
        (message) => {
            message.Content = new StringContent(
                                JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            message.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            message.Method = HttpMethod.Post;
        },
        async (response) => {
            return JsonConvert.DeserializeObject<T>(
                await response.Content.ReadAsStringAsync());
        });
    }

    /// <summary>
    /// Posts payload as given, or no body when it is null, asking for acceptType; the reply is
    /// buffered and rewound as in GetContentAsync.
    /// </summary>
    public async Task<System.IO.Stream> PostContentAsync<T>(string route, string acceptType, HttpContent payload = null) {
        return await SendAsync(route,
        (message) => {
            if (payload != null)
                message.Content = payload;
            message.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(acceptType));
            message.Method = HttpMethod.Post;
        },
        async (response) => {
            var memStream = new System.IO.MemoryStream();
            await response.Content.CopyToAsync(memStream);
            memStream.Seek(0, System.IO.SeekOrigin.Begin);
            return (System.IO.Stream)memStream;
        });
    }
}
