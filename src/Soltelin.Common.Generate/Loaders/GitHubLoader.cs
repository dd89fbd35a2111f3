/*
 * Reads template files from raw.githubusercontent.com over HTTPS and caches their text for ten
 * minutes. Load checks the cache; otherwise it reads LoadStream's response body itself, stores it
 * and runs a cache flush. LoadStream builds the address from the optional internal path and the
 * file path. Listing, searching and saving are not available.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Loaders
{
    public class GitHubLoader : BaseLoader
    {
        private static string gitHubUri = "raw.githubusercontent.com";
        private string internalPath = null;
        private FileContentCache cache = new FileContentCache(validityMinutes: 10, flushCycle: 100);

        public GitHubLoader(string internalPath = null)
        {
            // Trimmed so GitHubUrl can join it with single slashes, e.g. "/owner/repo/main/"
            // becomes "owner/repo/main".
            this.internalPath = internalPath?.Trim('/');
        }

        /// <summary>
        /// Stated explicitly here; CanWatch stays false from BaseLoader.
        /// </summary>
        public override bool CanFind => false;

        public override bool CanSave => false;

        private string GitHubUrl(string path)
        {
            // Backslashes become slashes and leading slashes are dropped, so "\docs\a.html" with
            // internalPath "owner/repo/main" gives owner/repo/main/docs/a.html after the host.
            string checkedPath = path.Replace(@"\", "/").TrimStart('/');

            string scheme = "https";

            if (string.IsNullOrWhiteSpace(internalPath) == false)
            {
                return $"{scheme}://{gitHubUri}/{internalPath}/{checkedPath}";
            }
            else
            {
                return $"{scheme}://{gitHubUri}/{checkedPath}";
            }
        }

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
            // Only an unexpired entry is served; otherwise the file is downloaded again.
            if (cache.Contains(file) == true)
            {
                return cache.Get(file);
            }

            using (var stream = await LoadStream(file))
            {
                using (var sr = new StreamReader(stream))
                {
                    var content = await sr.ReadToEndAsync();
                    // Flush counts this load and sweeps expired entries once its count passes 100.
                    cache.Add(file, content).Flush();
                    return content;
                }
            }
        }

        public override async Task<Stream> LoadStream(TraversablePath file)
        {
            using (var client = new HttpClient())
            {
                var response = await client.GetAsync(GitHubUrl(file.Path));

                if (response.IsSuccessStatusCode == true)
                {
                    return await response.Content.ReadAsStreamAsync();
                }
                else
                {
                    // Any non-success response throws with the status code only.
                    throw new Exception($"Load failed with status code {response.StatusCode}");
                }
            }
        }
    }
}
