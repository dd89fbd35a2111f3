using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using RadZen.Common.Configuration;
using RadZen.Common.Storage.OptionModels;
using  RadZen.Common.Storage.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace RadZen.Common.Storage
{
	/// <summary>
	/// This class provides an implementation of the Amazon S3 storage service.
	/// </summary>
	public class AmazonS3StorageService : IStorageService
	{
		private readonly ILogger<AmazonS3StorageService> logger;
		private readonly IOptions<AmazonS3StorageServiceOptions> options;

		/// <summary>
		/// Get the name of the current storage service.
		/// </summary>
		public string Name => "AmazonS3StorageService";

		/// <summary>
		/// Determines whether the current storage service supports versioning. 
		/// </summary>
		public bool IsVersioningSupported => true;

		/// <summary>
		/// Determines whether the current storage service has unlimited capacity.
		/// </summary>
		public bool IsUnlimitedCapacity => true;

		/// <summary>
		/// Determines whether the current storage service is provided as a service.
		/// </summary>
		/// <remarks>
		/// This value indicates whether any capacity and/or bandwidth restrictions may apply or be required
		/// when using this storage service.
		/// </remarks>
		public bool IsCloudBased => true;

		/// <summary>
		/// Default constructor.
		/// </summary>
		/// <param name="logger">Standard .Net logging interface.</param>
		/// <param name="options">Standard .Net options interface.</param>
		public AmazonS3StorageService(ILogger<AmazonS3StorageService> logger, IOptions<AmazonS3StorageServiceOptions> options)
		{
			this.logger = logger;
			this.options = options;

			logger.LogInformation("Initialising Amazon S3 Storage Service.");
		}

		private string SanitizeKey(string key)
		{
			// S3 keys use '/', so platform directory separators are converted. A null key stays
			// null.
			return key?.Replace(Path.DirectorySeparatorChar, '/') ?? key;
		}

		/// <summary>
		/// Gets an estimate of the currently available storage in bytes.
		/// </summary>
		/// <returns>An estimate of the available storage, in bytes.</returns>
		public long GetAvailableFreeSpace()
		{
			// S3 is treated as unlimited, so free space is always reported as long.MaxValue.
			return long.MaxValue;
		}

		/// <summary>
		/// Gets an estimate of the total storage space in bytes supported by the current configuration.
		/// </summary>
		/// <returns>An estimate of the total storage available, in bytes.</returns>
		public long GetTotalSize()
		{
			return long.MaxValue;
		}

		/// <summary>
		/// Deletes an object from the storage service.
		/// </summary>
		/// <param name="key">The relative path or canonical name for the object.</param>
		/// <returns>true if the object was successfully deleted.</returns>
		public async Task<bool> DeleteObject(string key)
		{
			try
			{
				var awsCredentials = new BasicAWSCredentials(options.Value.S3Key, options.Value.S3Secret);
				var awsRegion = RegionEndpoint.GetBySystemName(options.Value.S3Region);
				// Unrecognised region names come back as an endpoint shown as "Unknown". They are
				// rejected here before any request is sent.
				if (awsRegion == null || awsRegion.DisplayName == "Unknown")
				{
					throw new Exception("AWS Region Endpoint " + options.Value.S3Region + " is not valid.");
				}

				using (var s3Client = new AmazonS3Client(awsCredentials, awsRegion))
				{
					var request = new DeleteObjectRequest
					{
						BucketName = options.Value.S3Bucket,
						Key = SanitizeKey(key),
					};

					DeleteObjectResponse response = await s3Client.DeleteObjectAsync(request);

					// S3 answers a successful delete with 204 No Content. Any other status is
					// treated as failure.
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
			catch (Exception e)
			{
				// Every failure is rethrown with the key, keeping the original exception as the
				// inner one.
				throw new Exception("Unable to delete object: " + key, e);
			}
		}

		/// <summary>
		/// Retrieves an object from the storage service.
		/// </summary>
		/// <param name="key">The relative path or canonical name for the object.</param>
		/// <param name="versionID">The specific version of the object to retrieve.</param>
		/// <returns></returns>
		public async Task<StorageObject> GetObject(string key, string versionID = null)
		{
			var name = SanitizeKey(key);
			try
			{
				var response = await GetObjectRaw(name, versionID);
				if (response.HttpStatusCode == HttpStatusCode.OK)
				{
					// The whole body is copied into memory, so the returned stream does not depend
					// on the S3 response or client.
					var memStream = new MemoryStream();
					await response.ResponseStream.CopyToAsync(memStream);
					// Rewound so callers read from the start.
					memStream.Seek(0, SeekOrigin.Begin);

					return new StorageObject
					{
						Key = response.Key,
						ContentType = response.Headers.ContentType,
						LastModified = response.LastModified,
						SizeBytes = response.ContentLength,
						ObjectStream = memStream
					};

				}
				else
				{
					throw new Exception(response.HttpStatusCode.ToString());
				}
			}
			catch (Exception e)
			{
				throw new Exception("Unable to retrieve object: " + key, e);
			}
		}

		private async Task<GetObjectResponse> GetObjectRaw(string name, string versionId = null)
		{
			var awsCredentials = new BasicAWSCredentials(options.Value.S3Key, options.Value.S3Secret);
			var awsRegion = RegionEndpoint.GetBySystemName(options.Value.S3Region);
			if (awsRegion == null || awsRegion.DisplayName == "Unknown")
			{
				throw new Exception("AWS Region Endpoint " + options.Value.S3Region + " is not valid.");
			}

			using (var s3Client = new AmazonS3Client(awsCredentials, awsRegion))
			{
				var request = new GetObjectRequest
				{
					BucketName = options.Value.S3Bucket,
					Key = name,
				};

				// With no version ID, S3 returns the latest version.
				if (!string.IsNullOrEmpty(versionId))
				{
					request.VersionId = versionId;
				}

				var response = await s3Client.GetObjectAsync(request);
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
		/// Lists objects in the storage service.
		/// </summary>
		/// <param name="key">The path at which to list objects.</param>
		/// <param name="recursive">Whether to list objects including those in subdirectories.</param>
		/// <returns>The list of objects and object version information.</returns>
		public async Task<IEnumerable<StorageObjectMetadata>> ListObjects(string key, bool recursive = false)
		{
			var path = SanitizeKey(key);

			try
			{
				if (recursive)
				{
					// Without a delimiter, every key under the prefix is returned, including those
					// in deeper "folders".
					return (await ListObjectsRaw(path)).Select(o => new StorageObjectMetadata
					{
						Key = o.Key,
						LastModified = o.LastModified,
						SizeBytes = o.Size
					});
				}
				else
				{
					// With "/" as the delimiter, only keys directly under the prefix are returned.
					// Deeper keys are grouped into common prefixes, which are not added to the
					// result.
					return (await ListObjectsRaw(path, "/")).Select(o => new StorageObjectMetadata
					{
						Key = o.Key,
						LastModified = o.LastModified,
						SizeBytes = o.Size
					});
				}
			}
			catch (Exception e)
			{
				throw new Exception("Unable to list objects at: " + path, e);
			}
		}

		private async Task<IEnumerable<S3Object>> ListObjectsRaw(string prefix = null, string delimiter = null)
		{
			var awsCredentials = new BasicAWSCredentials(options.Value.S3Key, options.Value.S3Secret);
			var awsRegion = RegionEndpoint.GetBySystemName(options.Value.S3Region);
			if (awsRegion == null || awsRegion.DisplayName == "Unknown")
			{
				throw new Exception("AWS Region Endpoint " + options.Value.S3Region + " is not valid.");
			}

			using (var s3Client = new AmazonS3Client(awsCredentials, awsRegion))
			{
				var listRequest = new ListObjectsV2Request
				{
					BucketName = options.Value.S3Bucket,
				};
				// A null or empty prefix lists the whole bucket.
				if (!string.IsNullOrEmpty(prefix))
				{
					listRequest.Prefix = prefix;
				}
				if (!string.IsNullOrEmpty(delimiter))
				{
					listRequest.Delimiter = delimiter;
				}

				var result = new List<S3Object>();

				ListObjectsV2Response response = null;
				do
				{
					response = await s3Client.ListObjectsV2Async(listRequest);

					if (response.HttpStatusCode == HttpStatusCode.OK)
					{
						result.AddRange(response.S3Objects);
						// S3 returns results in pages. The continuation token fetches the next
						// page until IsTruncated is false.
						listRequest.ContinuationToken = response.NextContinuationToken;
					}
					else
					{
						throw new Exception(response.HttpStatusCode.ToString());
					}

					await Task.Yield();

				} while (response.IsTruncated);

				return result;
			}
		}

		/// <summary>
		/// Determines if a particular object exists in the storage service.
		/// </summary>
		/// <param name="key">The relative path or canonical name for the object.</param>
		/// <returns>true if the object exists or false if it does not.</returns>
		public async Task<bool> ObjectExists(string key)
		{
			try
			{
				// A metadata request tests existence without downloading the object.
				await GetObjectMetadata(SanitizeKey(key));
				return true;
			}
			catch (FileNotFoundException)
			{
				return false;
			}
		}

		private async Task<GetObjectMetadataResponse> GetObjectMetadata(string name)
		{
			var awsCredentials = new BasicAWSCredentials(options.Value.S3Key, options.Value.S3Secret);
			var awsRegion = RegionEndpoint.GetBySystemName(options.Value.S3Region);
			if (awsRegion == null || awsRegion.DisplayName == "Unknown")
			{
				throw new Exception("AWS Region Endpoint " + options.Value.S3Region + " is not valid.");
			}

			using (var s3Client = new AmazonS3Client(awsCredentials, awsRegion))
			{
				try
				{
					var request = new GetObjectMetadataRequest
					{
						BucketName = options.Value.S3Bucket,
						Key = name,
					};

					return await s3Client.GetObjectMetadataAsync(request);
				}
				catch (AmazonS3Exception e)
				{
					if (e.StatusCode == HttpStatusCode.NotFound)
					{
						// A 404 becomes FileNotFoundException, which ObjectExists turns into
						// false. Other S3 errors propagate.
						throw new FileNotFoundException();
					}
					else
					{
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Lower-case hex wrapped in double quotes, the form S3 uses for an ETag. The bytes 0x0A,
		/// 0xFF give "0aff" in quotes.
		/// </summary>
		private static String ByteArrayToString(byte[] ba)
		{
			StringBuilder hex = new StringBuilder(ba.Length * 2);

			foreach (byte b in ba)
				hex.AppendFormat("{0:x2}", b);

			return "\"" + hex.ToString() + "\"";
		}

		/// <summary>
		/// Creates or updates an object in the storage service.
		/// </summary>
		/// <param name="key">The relative path or canonical name for the object.</param>
		/// <param name="stream">The stream containing the bytes for the object.</param>
		/// <returns>The object version information.</returns>
		public async Task<StorageObjectMetadata> PutObject(string key, Stream stream)
		{
			// A non-seekable stream is buffered into memory so its length and MD5 can be read and
			// the upload can start from byte 0.
			if (stream.CanSeek)
			{
				stream.Seek(0, SeekOrigin.Begin);
			}
			else
			{
				var buffer = new MemoryStream();
				await stream.CopyToAsync(buffer);
				buffer.Seek(0, SeekOrigin.Begin);
				stream = buffer;
			}
			var length = stream.Length;

			var path = SanitizeKey(key);
			try
			{
				string hash = null;
				// Both branches above leave a seekable stream, so the hash is computed here.
				if (stream.CanSeek)
				{
					stream.Seek(0, SeekOrigin.Begin);
					var md5 = MD5.Create();
					// For a single-part upload, S3 returns the MD5 as the ETag. A mismatch is
					// treated as a failed store.
					hash = ByteArrayToString(md5.ComputeHash(stream));
					stream.Seek(0, SeekOrigin.Begin);
				}

				var awsCredentials = new BasicAWSCredentials(options.Value.S3Key, options.Value.S3Secret);
				var awsRegion = RegionEndpoint.GetBySystemName(options.Value.S3Region);
				if (awsRegion == null || awsRegion.DisplayName == "Unknown")
				{
					throw new Exception("AWS Region Endpoint " + options.Value.S3Region + " is not valid.");
				}
				// The content type comes from the file name's extension. An empty result leaves
				// S3's default.
				var contentType = MimeTypes.GetMimeType(Path.GetFileName(path));

				using (var s3Client = new AmazonS3Client(awsCredentials, awsRegion))
				{
					var request = new PutObjectRequest
					{
						BucketName = options.Value.S3Bucket,
						Key = path,
						InputStream = stream
					};
					if (!string.IsNullOrEmpty(contentType))
					{
						request.ContentType = contentType;
					}

					var response = await s3Client.PutObjectAsync(request);
					if ((hash == null || hash == response.ETag) && response.HttpStatusCode == HttpStatusCode.OK)
					{
						return new StorageObjectMetadata
						{
							Key = path ?? string.Empty,
							LastModified = DateTime.UtcNow,
							SizeBytes = length,
						};
					}
					else
					{
						throw new Exception(response.HttpStatusCode.ToString());
					}
				}
			}
			catch (Exception e)
			{
				// Any failure, including an ETag mismatch, is rethrown with the key.
				throw new Exception("Unable to store object: " + key, e);
			}
		}
	}
}
