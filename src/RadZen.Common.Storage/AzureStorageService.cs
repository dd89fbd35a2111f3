using Azure.Storage.Blobs;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using  RadZen.Common.Storage.Models;
using RadZen.Common.Storage.OptionModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;

namespace RadZen.Common.Storage
{
	/// <summary>
	/// This class provides an implementation of the Azure Blob storage service.
	/// </summary>
	public class AzureStorageService : IStorageService
	{
		private readonly ILogger logger;
		private readonly AzureStorageServiceOptions options;

		/// <summary>
		/// Get the name of the current storage service.
		/// </summary>
		public string Name => "AzureStorageService";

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
		public AzureStorageService(ILogger<AzureStorageService> logger, IOptions<AzureStorageServiceOptions> options)
		{
			this.logger = logger;
			this.options = options.Value;

			logger.LogInformation("Initialising Azure Storage Service.");
		}

		private string SanitizeKey(string key)
		{
			return key?.Replace(Path.DirectorySeparatorChar, '/') ?? key;
		}

		/// <summary>
		/// Deletes an object from the storage service.
		/// </summary>
		/// <param name="key">The relative path or canonical name for the object.</param>
		/// <returns>true if the object was successfully deleted, or false if the object did not exist.</returns>
		public async Task<bool> DeleteObject(string key)
		{
			var path = SanitizeKey(key);
			var container = new BlobContainerClient(options.ConnectionString, options.ContainerName);
			await container.CreateIfNotExistsAsync();
			return await container.GetBlobClient(path).DeleteIfExistsAsync();
		}

		/// <summary>
		/// Gets an estimate of the currently available storage in bytes.
		/// </summary>
		/// <returns>An estimate of the available storage, in bytes.</returns>
		public long GetAvailableFreeSpace()
		{
			return long.MaxValue;
		}

		/// <summary>
		/// Retrieves an object from the storage service.
		/// </summary>
		/// <param name="key">The relative path or canonical name for the object.</param>
		/// <param name="versionID">The specific version of the object to retrieve.</param>
		/// <returns></returns>
		public async Task<StorageObject> GetObject(string key, string versionID = null)
		{			
			var path = SanitizeKey(key);
			var container = new BlobContainerClient(options.ConnectionString, options.ContainerName);
			await container.CreateIfNotExistsAsync();
			var blob = container.GetBlobClient(path);
			if (!string.IsNullOrEmpty(versionID))
			{
				blob = blob.WithVersion(versionID);
			}

			if (await blob.ExistsAsync())
			{
				// this is awful but serves as an interim solution as there seem to be issues with a consistent zero-length
				// result when the Azure SDK package attempts to read the content length which is used by the browser
				// to understand when the download is complete and subsequently may be incomplete downloads
				var properties = await blob.GetPropertiesAsync();
				var contentStream = await blob.OpenReadAsync(0, null);

				return new StorageObject
				{
					Key = path ?? string.Empty,

					ContentType = properties.Value.ContentType,
					LastModified = properties.Value.LastModified, 
					SizeBytes = properties.Value.ContentLength,
					ObjectStream = contentStream,
					VersionID = properties.Value.VersionId
				};
			}
			else
			{
				throw new Exception("Object not found.");
			}			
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
		/// Lists objects in the storage service.
		/// </summary>
		/// <param name="path">The path at which to list objects.</param>
		/// <param name="recursive">Whether to list objects including those in subdirectories.</param>
		/// <returns>The list of objects and object version information.</returns>
		public async Task<IEnumerable<StorageObjectMetadata>> ListObjects(string path, bool recursive = false)
		{
			var container = new BlobContainerClient(options.ConnectionString, options.ContainerName);
			await container.CreateIfNotExistsAsync();

			path = SanitizeKey(path);
			List<Azure.Storage.Blobs.Models.BlobItem> objectList;
			if (recursive)
			{
				var blobResults = container.GetBlobsAsync(Azure.Storage.Blobs.Models.BlobTraits.None, Azure.Storage.Blobs.Models.BlobStates.None, path).AsPages(default,500);
				objectList = new List<Azure.Storage.Blobs.Models.BlobItem>();
				await foreach (var page in blobResults)
				{
					objectList.AddRange(page.Values);
				}

				return objectList.Select(o => new StorageObjectMetadata
				{
					Key = o.Name,
					LastModified = o.Properties.LastModified,
					VersionID = o.VersionId,
					SizeBytes = o.Properties.ContentLength.GetValueOrDefault()
				});
			}
			else
			{
				var blobResults = container.GetBlobsByHierarchyAsync(Azure.Storage.Blobs.Models.BlobTraits.None, Azure.Storage.Blobs.Models.BlobStates.None, "/", path).AsPages(default, 500);
				objectList = new List<Azure.Storage.Blobs.Models.BlobItem>();
				await foreach (var page in blobResults)
				{
					objectList.AddRange(page.Values.Where(b => b.IsBlob).Select(b => b.Blob));
				}

				return objectList.Select(o => new StorageObjectMetadata
				{
					Key = o.Name,
					LastModified = o.Properties.LastModified,
					VersionID = o.VersionId,
					SizeBytes = o.Properties.ContentLength.GetValueOrDefault()
				});
			}
		}

		/// <summary>
		/// Determines if a particular object exists in the storage service.
		/// </summary>
		/// <param name="key">The relative path or canonical name for the object.</param>
		/// <returns>true if the object exists or false if it does not.</returns>
		public async Task<bool> ObjectExists(string key)
		{		
			var path = SanitizeKey(key);
			var container = new BlobContainerClient(options.ConnectionString, options.ContainerName);
			await container.CreateIfNotExistsAsync();
			var blob = container.GetBlobClient(path);
			return await blob.ExistsAsync();
		}

		/// <summary>
		/// Creates or updates an object in the storage service.
		/// </summary>
		/// <param name="key">The relative path or canonical name for the object.</param>
		/// <param name="stream">The stream containing the bytes for the object.</param>
		/// <returns>The object version information.</returns>
		public async Task<StorageObjectMetadata> PutObject(string key, Stream stream)
		{
			if (stream.CanSeek)
			{
				stream.Seek(0, SeekOrigin.Begin);
			}
			var path = SanitizeKey(key);
			var container = new BlobContainerClient(options.ConnectionString, options.ContainerName);
			await container.CreateIfNotExistsAsync();			
			var response = await container.GetBlobClient(path).UploadAsync(stream, overwrite: true);

			var length = stream.Length;
			return new StorageObjectMetadata
			{
				Key = path ?? string.Empty,
				SizeBytes = length,
				LastModified = response.Value.LastModified,
				VersionID = response.Value.VersionId,
			};
		}
	}
}
