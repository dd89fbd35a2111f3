/*
 * Holds endpoint URL, key, salt and secret for the image proxy; each getter prefers its IMGPROXY_
 * environment variable when set, otherwise returning the configured property.
 */
using System;

namespace Soltelin.Common.Services.OptionModels
{
    public class ImgProxyOptions
    {
        public string EndpointUrl { get; set; }
        public string Key { get; set; }
        public string Salt { get; set; }
        public string Secret { get; set; }

        public string GetEndpointUrl() => Environment.GetEnvironmentVariable("IMGPROXY_ENDPOINTURL") ?? EndpointUrl;
        public string GetKey() => Environment.GetEnvironmentVariable("IMGPROXY_KEY") ?? Key;
        public string GetSalt() => Environment.GetEnvironmentVariable("IMGPROXY_SALT") ?? Salt;
        public string GetSecret() => Environment.GetEnvironmentVariable("IMGPROXY_SECRET") ?? Secret;
    }
}
