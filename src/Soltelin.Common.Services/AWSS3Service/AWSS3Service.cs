/*
 * Wraps Amazon S3 object operations on one bucket: upload, paged listing, download, metadata
 * lookup, existence check and delete, plus building a public link. Bucket, credentials and region
 * come from AWSS3Options getters, which check environment variables on every call. Each method
 * that calls S3 builds and disposes its own AmazonS3Client after rejecting an unknown region.
 * Failed responses surface as a plain Exception whose message is the HTTP status name. ListFiles
 * and GetObject sit on top of ListObjects and GetObjectRaw, and ObjectExists relies on
 * GetObjectMetadata turning a 404 into FileNotFoundException.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using Soltelin.Common.Services.OptionModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Soltelin.Common.Services.AWSS3Service
{

    public class AWSS3Service : IAWSS3Service
    {        
        private readonly ILogger<AWSS3Service> logger;
        private readonly AWSS3Options options;

        public AWSS3Service(ILogger<AWSS3Service> logger, IOptions<AWSS3Options> options)
        {
            this.logger = logger;
            this.options = options.Value;
            // Only bucket and region are logged here; key and secret are read later, on each call.
            logger.LogInformation("Initialising AWS S3 Service. Bucket: " + this.options.GetS3Bucket() + "; Region: " + this.options.GetS3Region());
        }

        /// <summary>
        /// Builds a link without contacting S3, inserting name unescaped; ssl only picks the
        /// scheme. With no domain and default options, name "a/b.png" in bucket "media" gives
        /// https, host S3LinkEndpoint, then "/media/a/b.png"; with a domain, the bucket segment is
        /// dropped.
        /// </summary>
        public string Resolve(string name, bool ssl = true) 
        {
            // A whitespace-only domain counts as unset, so it falls back to the
            // endpoint-plus-bucket form.
            if (string.IsNullOrWhiteSpace(this.options.GetS3Domain()))
            {
                return $"{(ssl ? "https" : "http")}://{this.options.GetS3LinkEndpoint()}/{this.options.GetS3Bucket()}/{name}";
            }
            else
            {
                return $"{(ssl ? "https" : "http")}://{this.options.GetS3Domain()}/{name}";
            }
        }

        /// <summary>
        /// Returns true only when S3 answers 200 and, for seekable streams, the returned ETag
        /// equals the local MD5; every other outcome throws. Non-seekable streams skip the checksum
        /// comparison.
        /// </summary>
        public async Task<bool> Upload(string name, Stream stream)
        {
            logger.LogInformation("Uploading file to S3: " + name);
            // calculate md5 hash of file to upload for comparing with etag later
            string hash = null;
            // ComputeHash reads to the end, so the stream is rewound before hashing and again
            // afterwards; without the second seek the upload would start reading at the end.
            if (stream.CanSeek)
            {
                stream.Seek(0, SeekOrigin.Begin);
                MD5 md5 = MD5.Create();
                // The hex is quoted to match the quoted form S3 uses for ETag values.
                hash = ByteArrayToString(md5.ComputeHash(stream));
                stream.Seek(0, SeekOrigin.Begin);
            }

            var credentials = new BasicAWSCredentials(options.GetS3Key(), options.GetS3Secret());

            var region = RegionEndpoint.GetBySystemName(options.GetS3Region());
            // An unrecognised system name does not throw; the SDK returns an endpoint whose
            // DisplayName is "Unknown", rejected here along with null before any request.
            if (region == null || region.DisplayName == "Unknown")
            {
                throw new Exception("AWS Region Endpoint " + options.GetS3Region() + " is not valid.");
            }

            // get content (mime) type
            string contentType = MimeTypes.GetMimeType(Path.GetFileName(name));

            // Upload to S3
            using (var client = new AmazonS3Client(credentials, region))
            {
                var putRequest = new PutObjectRequest
                {
                    BucketName = options.GetS3Bucket(),
                    Key = name,
                    InputStream = stream
                };

                // MimeKit picks the type from the file-name part of the key, so folder prefixes do
                // not matter; the header is set only when a type came back.
                if (!string.IsNullOrEmpty(contentType))
                {
                    putRequest.ContentType = contentType;
                }

                // process upload
                var response = await client.PutObjectAsync(putRequest);

                // check if upload was successful, throw exception if not
                if (hash == null || hash == response.ETag)
                {
                    // Reached only when no hash was computed or it matches the ETag.
                    if (response.HttpStatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                }

                // Both failure paths end here, so a checksum mismatch on a 200 response throws
                // with message "OK".
                throw new Exception(response.HttpStatusCode.ToString());
            }
        }

        public async Task<IEnumerable<string>> ListFiles(string prefix = null, string delimiter = null)
        {
            return (await ListObjects(prefix, delimiter)).Select(o => o.Key);
        }

        /// <summary>
        /// Collects every page into one list before returning, so a large listing is held fully in
        /// memory. With a delimiter, S3 rolls deeper keys into common prefixes, which are not
        /// collected, so only objects at that level come back.
        /// </summary>
        public async Task<IEnumerable<S3Object>> ListObjects(string prefix = null, string delimiter = null)
        {
            var credentials = new BasicAWSCredentials(this.options.GetS3Key(), this.options.GetS3Secret());

            var region = RegionEndpoint.GetBySystemName(this.options.GetS3Region());
            if (region == null || region.DisplayName == "Unknown")
            {
                throw new Exception("AWS Region Endpoint " + this.options.GetS3Region() + " is not valid.");
            }

            using (AmazonS3Client client = new AmazonS3Client(credentials, region))
            {
                var listRequest = new ListObjectsV2Request()
                {
                    BucketName = this.options.GetS3Bucket()
                };
                // An empty prefix or delimiter is treated like null and left off the request.
                if (!string.IsNullOrEmpty(prefix))
                {
                    listRequest.Prefix = prefix;
                }
                if (!string.IsNullOrEmpty(delimiter))
                {
                    listRequest.Delimiter = delimiter;
                }

                var result = new List<S3Object>();
                ListObjectsV2Response response;

                // get all pages
                do
                {
                    // The same request is reused; copying NextContinuationToken into it advances
                    // to the next page until a response is no longer truncated.
                    response = await client.ListObjectsV2Async(listRequest);
                    if (response.HttpStatusCode == HttpStatusCode.OK)
                    {
                        result.AddRange(response.S3Objects);
                        listRequest.ContinuationToken = response.NextContinuationToken;
                    }
                    else
                    {
                        // Any non-200 page aborts the whole listing, discarding pages already
                        // read.
                        throw new Exception(response.HttpStatusCode.ToString());
                    }

                    // next
                    await Task.Yield();

                } while (response.IsTruncated == true);                

                return result;
            }
        }

        /// <summary>
        /// Copies the whole body into a MemoryStream and rewinds it, so the caller reads a seekable
        /// stream from position 0.
        /// </summary>
        public async Task<Stream> GetObject(string name, string versionId = null)
        {
            var response = await GetObjectRaw(name, versionId);
            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                MemoryStream memStream = new MemoryStream();
                await response.ResponseStream.CopyToAsync(memStream);
                memStream.Seek(0, SeekOrigin.Begin);
                return memStream;
            }
            else
            {
                throw new Exception(response.HttpStatusCode.ToString());
            }
        }

        /// <summary>
        /// Returns the SDK response with body stream and headers for callers needing more than
        /// bytes; without versionId, S3 serves the current version.
        /// </summary>
        public async Task<GetObjectResponse> GetObjectRaw(string name, string versionId = null)
        {
            var credentials = new BasicAWSCredentials(this.options.GetS3Key(), this.options.GetS3Secret());

            var region = RegionEndpoint.GetBySystemName(this.options.GetS3Region());
            if (region == null || region.DisplayName == "Unknown")
            {
                throw new Exception("AWS Region Endpoint " + this.options.GetS3Region() + " is not valid.");
            }

            using (AmazonS3Client client = new AmazonS3Client(credentials, region))
            {
                var request = new GetObjectRequest()
                {
                    BucketName = this.options.GetS3Bucket(),
                    Key = name
                };
                if (!string.IsNullOrEmpty(versionId))
                {
                    request.VersionId = versionId;
                }

                var response = await client.GetObjectAsync(request);
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    return response;
                }
                else
                {
                    throw new Exception(response.HttpStatusCode.ToString());
                }
            }
        }

        /// <summary>
        /// A 404 becomes FileNotFoundException; other S3 errors propagate as AmazonS3Exception.
        /// </summary>
        public async Task<GetObjectMetadataResponse> GetObjectMetadata(string name)
        {
            var credentials = new BasicAWSCredentials(this.options.GetS3Key(), this.options.GetS3Secret());

            var region = RegionEndpoint.GetBySystemName(this.options.GetS3Region());
            if (region == null || region.DisplayName == "Unknown")
            {
                throw new Exception("AWS Region Endpoint " + this.options.GetS3Region() + " is not valid.");
            }

            using (AmazonS3Client client = new AmazonS3Client(credentials, region))
            {
                var request = new GetObjectMetadataRequest()
                {
                    BucketName = this.options.GetS3Bucket(),
                    Key = name
                };

                try
                {
                    return await client.GetObjectMetadataAsync(request);
                }
                catch (AmazonS3Exception e)
                {
                    if (e.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new FileNotFoundException();
                    }
                    else
                    {
                        throw e;
                    }
                }
            }
        }

        /// <summary>
        /// False only on 404; region, credential or other S3 errors still throw.
        /// </summary>
        public async Task<bool> ObjectExists(string name)
        {
            try
            {
                await this.GetObjectMetadata(name);
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Success is judged by 204 No Content; any other status throws.
        /// </summary>
        public async Task<bool> Delete(string name)
        {
            var credentials = new BasicAWSCredentials(this.options.GetS3Key(), this.options.GetS3Secret());

            var region = RegionEndpoint.GetBySystemName(this.options.GetS3Region());
            if (region == null || region.DisplayName == "Unknown")
            {
                throw new Exception("AWS Region Endpoint " + this.options.GetS3Region() + " is not valid.");
            }

            using (var client = new AmazonS3Client(credentials, region))
            {
                var deleteRequest = new DeleteObjectRequest()
                {
                    BucketName = this.options.GetS3Bucket(),
                    Key = name
                };

                var response = await client.DeleteObjectAsync(deleteRequest);
                if (response.HttpStatusCode == HttpStatusCode.NoContent)
                {
                    return true;
                }
                else
                {
                    throw new Exception(response.HttpStatusCode.ToString());
                }
            }
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits inside double quotes, so a 16-byte MD5
        /// gives a 34-character string.
        /// </summary>
        private static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return '"' + hex.ToString() + '"';
        }
    }
}
