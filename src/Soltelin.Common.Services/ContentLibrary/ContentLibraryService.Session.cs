/*
 * Holds an authenticated session against a content library HTTP endpoint and sends its requests.
 * Connect fetches a bearer token from the endpoint's token route, using the email and key headers,
 * and caches it until shortly before it expires. Every public request helper goes through
 * SendAsync. SendAsync calls Connect first, builds a POST with the token and credential headers,
 * and lets a message callback change the URI, method, content or Accept header. A response
 * callback then turns the body into the result. A semaphore makes token refreshes run one at a
 * time, so concurrent callers share a single fetch.
 */
using Newtonsoft.Json;
using Soltelin.Common.Models;
using Soltelin.Common.Models.ContentLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Soltelin.Common.Services.ContentLibrary
{
    /// <summary>
    /// One instance owns one HttpClient and one cached token, which all its request helpers share
    /// until Dispose.
    /// </summary>
    internal class Session : IDisposable
    {

        private string endpoint;
        private Guid tenancyId;
        private string emailAddress;
        private string key;
        public string Token { get; private set; }

        public bool Expired
        {
            // True when fewer than ExpireBuffer seconds remain or no token is held. With 30
            // seconds left and the default buffer of 60, 30 < 60, so the session counts as expired
            // and the next request refreshes the token early.
            get { return (this.Expires - DateTime.UtcNow).TotalSeconds < this.ExpireBuffer || string.IsNullOrWhiteSpace(this.Token); }
        }

        public bool Connected
        {
            get { return !this.Expired; }
        }

        private HttpClient client = new HttpClient();

        /// <summary>
        /// Starts at DateTime.MinValue, so Expired is true until the first successful Connect.
        /// </summary>
        public DateTime Expires { get; private set; } = DateTime.MinValue;

        public int ExpireBuffer { get; set; } = 60;

        private SemaphoreSlim lockSemaphore = new SemaphoreSlim(1);

        public Session(string endpoint, Guid tenancyId, string emailAddress, string key)
        {
            // Trailing slashes are trimmed so that joining with "/" and a trimmed route gives
            // exactly one separator: an endpoint ending in "/" and a route "/items/" give
            // "{endpoint}/items".
            this.endpoint = endpoint.TrimEnd('/');
            this.key = key;
            this.emailAddress = emailAddress;
            this.tenancyId = tenancyId;

        }

        public async Task Connect()
        {
            // A cheap check before taking the lock, so requests made while the token is valid
            // never wait on the semaphore.
            if (!this.Expired) { return; }
            await this.lockSemaphore.WaitAsync();
            try
            {
                // Checked again under the lock: callers that queued behind a refresh find a fresh
                // token and return without fetching a second one.
                if (!this.Expired) { return; }
                // Clearing the token first means that if the request below throws, Token stays
                // blank and Expired stays true, so the next call retries.
                this.Token = "";
                var message = new HttpRequestMessage()
                {
                    RequestUri = new Uri(string.Format("{0}/api/token/{1}", this.endpoint, this.tenancyId)),
                    Method = HttpMethod.Get
                };
                message.Headers.Add("X-USEREMAIL", this.emailAddress);
                message.Headers.Add("X-USERKEY", this.key);

                var response = await this.client.SendAsync(message);
                using (response)
                {
                    // Any non-success status throws with the status code name before the body is
                    // read.
                    if (!response.IsSuccessStatusCode) { throw new ContentLibraryException(response.StatusCode.ToString()); }
                    var result = JsonConvert.DeserializeObject<SuccessResult<GetTokenResult>>(await response.Content.ReadAsStringAsync());
                    // The server reports failure in the body as well: Success picks between
                    // storing the token and expiry, or throwing with the returned messages.
                    if (result.Success)
                    {
                        this.Token = result.Value.Token;
                        this.Expires = result.Value.Expires;
                        return;
                    }
                    else
                    {
                        throw new ContentLibraryException(result.Messages);
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early return and any exception, so a failed
                // refresh never leaves the semaphore held.
                this.lockSemaphore.Release();
            }
        }

        public async Task<T> SendAsync<T>(string route, Action<HttpRequestMessage> messageCallback, Func<HttpResponseMessage, Task<T>> responseCallback)
        {
            // Ensures a current token before the Authorization header below reads it.
            await this.Connect();

            // Default URI (no query) and method. The message callback may replace either.
            var message = new HttpRequestMessage()
            {
                RequestUri = new Uri(string.Join("/", this.endpoint, route.Trim('/'))),
                Method = HttpMethod.Post
            };

            message.Headers.Add("Authorization", "Bearer " + this.Token);
            message.Headers.Add("X-USERKEY", this.key);
            message.Headers.Add("X-USEREMAIL", this.emailAddress);

            // The callback runs after the default headers are set, so it can add to them or
            // override the URI, method and content.
            messageCallback.Invoke(message);
            var response = await this.client.SendAsync(message);
            // The response is disposed once responseCallback completes, so callbacks must finish
            // reading the body inside the callback.
            using (response)
            {
                if (!response.IsSuccessStatusCode) { throw new ContentLibraryException(new string[] { response.StatusCode.ToString(), response.ReasonPhrase }); }
                return await responseCallback.Invoke(response);
            }
        }

        public async Task<T> GetJsonAsync<T>(string route, IDictionary<string, object> parameters = null)
        {
            var parameterString = "";
            if (parameters != null)
            {
                // Turns parameters into a query string by joining "key=value" pairs with "&", for
                // example {a:1, b:2} gives "a=1&b=2".
                parameterString = string.Join("&", parameters.Select(kvp => string.Format("{0}={1}", kvp.Key, kvp.Value)).ToArray());
            }
            return await this.SendAsync(route, (message) =>
            {
                if (string.IsNullOrWhiteSpace(parameterString))
                {
                    // The URI is rebuilt here because SendAsync's default has no query string.
                    message.RequestUri = new Uri(string.Join("/", this.endpoint, route.Trim('/')));
                }
                else
                {
                    message.RequestUri = new Uri(string.Join("/", this.endpoint, route.Trim('/')) + "?" + parameterString);
                }
                message.Method = HttpMethod.Get;
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            }, async (response) =>
            {
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            });
        }

        public async Task<Stream> GetContentAsync(string route, IDictionary<string, object> parameters = null)
        {
            var parameterString = "";
            if (parameters != null)
            {
                parameterString = string.Join("&", parameters.Select(kvp => string.Format("{0}={1}", kvp.Key, kvp.Value)).ToArray());
            }
            return await this.SendAsync(route, (message) =>
            {
                if (string.IsNullOrWhiteSpace(parameterString))
                {
                    message.RequestUri = new Uri(string.Join("/", this.endpoint, route.Trim('/')));
                }
                else
                {
                    message.RequestUri = new Uri(string.Join("/", this.endpoint, route.Trim('/')) + "?" + parameterString);
                }
                message.Method = HttpMethod.Get;
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            }, async (response) =>
            {
                // The body is copied into a MemoryStream and rewound, because the response is
                // disposed as soon as this callback returns. The caller owns the returned stream.
                var memStream = new MemoryStream();
                await response.Content.CopyToAsync(memStream);
                memStream.Seek(0, SeekOrigin.Begin);
                return memStream;
            });
        }

        public async Task<T> DeleteJsonAsync<T>(string route, IDictionary<string, object> parameters = null)
        {
            var parameterString = "";
            if (parameters != null)
            {
                // Builds the same "key=value&..." query string as GetJsonAsync.
                parameterString = string.Join("&", parameters.Select(kvp => string.Format("{0}={1}", kvp.Key, kvp.Value)).ToArray());
            }
            return await this.SendAsync(route, (message) =>
            {
                if (string.IsNullOrWhiteSpace(parameterString))
                {
                    message.RequestUri = new Uri(string.Join("/", this.endpoint, route.Trim('/')));
                }
                else
                {
                    message.RequestUri = new Uri(string.Join("/", this.endpoint, route.Trim('/')) + "?" + parameterString);
                }
                message.Method = HttpMethod.Delete;
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            }, async (response) =>
            {
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            });
        }

        public async Task<T> PostJsonAsync<T>(string route, object payload = null)
        {
            // A null payload is sent as an empty JSON object, "{}".
            if (payload == null) { payload = new { }; }
            return await this.SendAsync(route, (message) =>
            {
                message.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                message.Method = HttpMethod.Post;
            }, async (response) =>
            {
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            });
        }

        public async Task<Stream> PostDownloadContentAsync(string route, string acceptType, object payload = null)
        {
            if (payload == null) { payload = new { }; }
            return await this.SendAsync(route, (message) =>
            {
                message.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                message.Method = HttpMethod.Post;
            }, async (response) =>
            {
                // Buffered and rewound for the same reason as in GetContentAsync, so the stream
                // stays readable after the response is disposed.
                var memStream = new MemoryStream();
                await response.Content.CopyToAsync(memStream);
                memStream.Seek(0, SeekOrigin.Begin);
                return memStream;
            });
        }

        public async Task<T> PostUploadContentAsync<T>(string route, string contentType, Stream uploadContent, string comment = null)
        {
            // Wraps the caller's stream without copying it, so the stream must stay open and
            // positioned at the data until the request is sent.
            var payload = new StreamContent(uploadContent);
            payload.Headers.Add("Content-Type", contentType);
            return await this.SendAsync(route, (message) =>
            {
                message.Content = payload;
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));
                // The X-COMMENT header is added only for a non-empty comment.
                if (!string.IsNullOrEmpty(comment))
                {
                    message.Headers.Add("X-COMMENT", comment);
                }
                message.Method = HttpMethod.Post;
            }, async (response) =>
            {
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            });
        }

        public void Dispose()
        {
            // Releases the shared HttpClient. Requests made after this point go through the
            // disposed client.
            this.client.Dispose();
        }
    }
}
