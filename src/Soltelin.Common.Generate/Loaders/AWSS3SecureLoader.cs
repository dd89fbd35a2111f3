/*
 * Serves template files from an S3 endpoint over HTTPS and keeps their text in a ten-minute cache.
 * Load checks the cache and otherwise falls through to BaseLoader.Load, which calls LoadStream;
 * LoadStream builds the address with S3Url using the https scheme and issues a GET. Listing and
 * searching are not available and throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Loaders
{
    public class AWSS3SecureLoader : BaseLoader
    {
        string internalPath = null;
        string awsEndpoint = "s3.amazonaws.com";
        /// <summary>
        /// One cache per instance; an entry added at time t is served until t+10 minutes.
        /// </summary>
        private FileContentCache cache = new FileContentCache(validityMinutes: 10, flushCycle: 100);

        public AWSS3SecureLoader(string internalPath = null, string awsEndpoint = "s3.amazonaws.com")
        {
            // Trimming slashes lets S3Url join this part with exactly one separator on each side,
            // e.g. "/site/templates/" becomes "site/templates".
            this.internalPath = internalPath?.Trim('/');
            this.awsEndpoint = awsEndpoint;
        }

        private string S3Url(string path, bool ssl = false)
        {
            // Backslashes become forward slashes and leading slashes are dropped, so
            // "\layouts\main.html" with internalPath "site/templates" yields
            // site/templates/layouts/main.html after the endpoint.
            string checkedPath = path.Replace(@"\", "/").TrimStart('/');

            string scheme = (ssl == true) ? "https" : "http";

            if (string.IsNullOrWhiteSpace(internalPath) == false)
            {
                return $"{scheme}://{awsEndpoint}/{internalPath}/{checkedPath}";
            }
            else
            {
                return $"{scheme}://{awsEndpoint}/{checkedPath}";
            }
        }

        /// <summary>
        /// Listing is not possible through this loader; CanFind stays false from BaseLoader.
        /// </summary>
        public override Task<IEnumerable<TraversablePath>> Files(TraversablePath path, string pattern = "^.*$")
        {
            throw new NotSupportedException();
        }

        public override Task<IEnumerable<TraversablePath>> Find(TraversablePath path, string pattern = "^.*$")
        {
            throw new NotSupportedException();
        }

        public override Task<IEnumerable<TraversablePath>> Folders(TraversablePath path, string pattern = "^.*$")
        {
            throw new NotSupportedException();
        }

        public override async Task<string> Load(TraversablePath file)
        {
            // A hit is returned only while the entry is unexpired; an expired entry leads to a
            // fresh download.
            if (cache.Contains(file) == true)
            {
                return cache.Get(file);
            }
            
            var content = await base.Load(file);
            // Add replaces any existing entry for the path and restarts its ten-minute validity.
            cache.Add(file, content);

            return content;
        }

        public override async Task<Stream> LoadStream(TraversablePath file)
        {
            using (var client = new HttpClient())
            {
                // ssl: true selects the https scheme for every request made here.
                var url = S3Url(file.Path, ssl: true);
                var response = await client.GetAsync(url);

                if (response.IsSuccessStatusCode == true)
                {
                    return await response.Content.ReadAsStreamAsync();
                }
                else
                {
                    // Any non-success status becomes a generic Exception carrying the status code
                    // and the requested address.
                    throw new Exception($"Load failed with status code {response.StatusCode} from {url}");
                }
            }
        }
    }
}
