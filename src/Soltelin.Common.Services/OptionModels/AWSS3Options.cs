/*
 * Holds S3 settings bound from configuration; each getter returns its environment variable
 * whenever it is set and the property otherwise. Region and link endpoint have defaults, while
 * bucket, key, secret and domain start null.
 */
using System;

namespace Soltelin.Common.Services.OptionModels
{
    public class AWSS3Options
    {
        public string S3Bucket { get; set; }
        public string S3Key { get; set; }
        public string S3Secret { get; set; }
        public string S3Region { get; set; } = "us-west-1";
        public string S3LinkEndpoint { get; set; } = "s3.amazonaws.com";
        public string S3Domain { get; set; }

        public string GetS3Bucket() => Environment.GetEnvironmentVariable("AWSS3_BUCKET") ?? S3Bucket;
        public string GetS3Key() => Environment.GetEnvironmentVariable("AWSS3_KEY") ?? S3Key;
        public string GetS3Secret() => Environment.GetEnvironmentVariable("AWSS3_SECRET") ?? S3Secret;
        public string GetS3Region() => Environment.GetEnvironmentVariable("AWSS3_REGION") ?? S3Region;
        public string GetS3LinkEndpoint() => Environment.GetEnvironmentVariable("AWSS3_LINK_ENDPOINT") ?? S3LinkEndpoint;
        /// <summary>
        /// A non-blank domain makes Resolve build links on that host without the bucket segment.
        /// </summary>
        public string GetS3Domain() => Environment.GetEnvironmentVariable("AWSS3_DOMAIN") ?? S3Domain;
    }
}
