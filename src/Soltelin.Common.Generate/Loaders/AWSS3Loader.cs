/*
 * Fetches template files over HTTP from an S3-style endpoint and keeps loaded text in a cache held
 * by each loader instance. S3Url turns a TraversablePath into a URL under the endpoint and an
 * optional prefix, and LoadStream issues the GET for that URL. Load answers repeated requests for
 * the same file from the cache before calling the base loader.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Soltelin.Common.Generate.Extensions;
using Soltelin.Common.Helpers;
using System.IO;

namespace Soltelin.Common.Generate.Loaders
{
    public class AWSS3Loader : BaseLoader, ILoader
    {
        private string internalPath;
        private string awsEndpoint = "s3.amazonaws.com";

        FileContentCache cache = new FileContentCache(validityMinutes: 10, flushCycle: 100);

        public AWSS3Loader(string internalPath = null, string awsEndpoint = "s3.amazonaws.com")
        {
            // Slashes are trimmed from both ends so S3Url can join the prefix with exactly one '/'
            // on each side; "/bucket/docs/" becomes "bucket/docs".
            this.internalPath = internalPath?.Trim(new char[] { '/' });
            this.awsEndpoint = awsEndpoint;
        }

        private string S3Url(string path, Boolean ssl = false)
        {
            string objPath = path.Replace("\\", "/").TrimStart('/');
            string urlScheme = ssl ? "https" : "http";

            if (!String.IsNullOrWhiteSpace(internalPath))
            {
                return urlScheme + "://" + awsEndpoint + "/" + internalPath + "/" + objPath;
            }

            return urlScheme + "://" + awsEndpoint + "/" + objPath;
        }

        public override Task<IEnumerable<TraversablePath>> Files(TraversablePath path, string pattern = "^.*$")
        {
            throw new NotImplementedException();
        }

        public override Task<IEnumerable<TraversablePath>> Find(TraversablePath path, string pattern = "^.*$")
        {
            throw new NotImplementedException();
        }

        public override Task<IEnumerable<TraversablePath>> Folders(TraversablePath path, string pattern = "^.*$")
        {
            throw new NotImplementedException();
        }

        public async override Task<string> Load(TraversablePath file)
        {
            // A cache hit returns without a request; on a miss the text from base.Load is stored
            // under the same path.
            if (cache.Contains(file))
            {
                return cache.Get(file);
            }

            string content = await base.Load(file);
            cache.Add(file, content);
            return content;
        }

        public async override Task<Stream> LoadStream(TraversablePath file)
        {
            using (var client = new System.Net.Http.HttpClient())
            {
                // No ssl argument is passed, so the URL uses the http scheme.
                var url = S3Url(file.Path);
                var response = await client.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStreamAsync();
                }

                // Any status that is not a success, including 404, ends in an exception naming the
                // status and the URL.
                throw new Exception("Load failed with status code " + response.StatusCode + " from " + url);
            }
        }
    }
}
