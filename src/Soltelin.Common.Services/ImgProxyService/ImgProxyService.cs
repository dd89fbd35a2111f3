/*
 * Fetches resized images from an image proxy endpoint by building a signed processing path and
 * requesting it over HTTP. ResizeImage turns the resizing type, gravity, size, enlarge flag and
 * output format into a path. GenerateUrl signs that path with HMAC-SHA256, using the configured
 * hex key and salt, and the signed path is appended to the configured endpoint URL. A configured
 * secret, when present, is sent as the Authorization header. On success the response body stream
 * is returned; any failure is logged and thrown on.
 */
namespace Soltelin.Common.Services.ImgProxyService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using Soltelin.Common.Services.OptionModels;

    public class ImgProxyService : IImgProxyService
    {
        private ILogger<ImgProxyService> logger;
        private ImgProxyOptions options;
        /// <summary>
        /// One HttpClient is created per service instance and reused for every request; its base
        /// address is set, but each request uses an absolute URL built from the same endpoint.
        /// </summary>
        private HttpClient httpClient;

        public ImgProxyService(
            ILoggerFactory loggerFactory,
            IOptions<ImgProxyOptions> options)
        {
            this.options = options.Value;
            this.logger = loggerFactory.CreateLogger<ImgProxyService>();
            this.httpClient = new HttpClient { BaseAddress = new Uri(this.options.GetEndpointUrl()) };
        }

        public async Task<System.IO.Stream> ResizeImage(
            string imageUrl,
            ImgProxyResizingType type,
            ImgProxyGravity gravity,
            int width,
            int height,
            bool enlarge,
            ImgProxyOutputFormat format)
        {
            try
            {
                string url = GenerateUrl(
                    this.options.GetKey(),
                    this.options.GetSalt(),
                    imageUrl,
                    type.ToString(),
                    width,
                    height,
                    gravity.ToString(),
                    enlarge ? 1 : 0,
                    format.ToString());

                string endpointUrl = this.options.GetEndpointUrl() + url;
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, endpointUrl);
                // The Accept header asks for the output format as an image type: image/ followed
                // by the format's enum name.
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("image/" + format.ToString()));

                if (!string.IsNullOrEmpty(options.GetSecret()))
                {
                    request.Headers.Add("Authorization", options.GetSecret());
                }

                var response = await httpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStreamAsync();
                }
                else
                {
                    string content = await response.Content.ReadAsStringAsync();
                    // Any non-success status ends in this one generic message, whatever the proxy
                    // replied.
                    throw new Exception("Unable to resize the image. The image may be too big.");
                }

            }
            catch (Exception e)
            {
                logger.LogError("{0}\n{1}", e.GetBaseException().Message, e.StackTrace);
                throw e;
            }
        }

        private string GenerateUrl(string key, string salt, string url, string resize, int width, int height, string gravity, int enlarge, string extension)
        {
            byte[] keyBytes = StringToByteArray(key);
            byte[] saltBytes = StringToByteArray(salt);
            // The source URL is base64url-encoded without padding, so '+' becomes '-', '/' becomes
            // '_' and trailing '=' is dropped, which lets it sit in one path segment.
            string base64Url = Convert.ToBase64String(Encoding.UTF8.GetBytes(url)).TrimEnd('=').Replace('/', '_').Replace('+', '-');

            // With width 300, height 200 and enlarge true, the path reads
            // /<type>/300/200/<gravity>/1/<encodedUrl>.<format>; enlarge is always 1 or 0.
            var urlToSign = string.Format(
                "/{0}/{1}/{2}/{3}/{4}/{5}.{6}",
                resize,
                width,
                height,
                gravity,
                enlarge,
                base64Url,
                extension);

            using (var hmac = new HMACSHA256(keyBytes))
            {
                // The HMAC-SHA256 runs over the salt bytes followed by the path bytes, keyed with
                // the decoded key. The digest is base64url-encoded the same way and put in front,
                // giving /<signature>/<path>.
                byte[] hash = hmac.ComputeHash(saltBytes.Concat(Encoding.UTF8.GetBytes(urlToSign)).ToArray());

                return "/" + Convert
                    .ToBase64String(hash)
                    .TrimEnd('=')
                    .Replace('/', '_')
                    .Replace('+', '-') + urlToSign;
            }
        }

        /// <summary>
        /// Decodes a hex string two characters at a time, so a 64-character string yields 32 bytes;
        /// an odd length makes the last Substring throw.
        /// </summary>
        private byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                .ToArray();
        }

        /// <summary>
        /// Splits a string into pieces of maxChunkSize characters, with the last piece possibly
        /// shorter; "abcdefg" with 3 yields abc, def, g.
        /// </summary>
        private IEnumerable<string> WholeChunks(string str, int maxChunkSize)
        {
            for (var i = 0; i < str.Length; i += maxChunkSize)
                yield return str.Substring(i, Math.Min(maxChunkSize, str.Length - i));
        }
    }
}
