/*
 * Declares the S3 operations implemented by AWSS3Service. Unlike the implementation, ListFiles and
 * ListObjects give prefix no default here, so callers using the interface must pass it, even as
 * null.
 */
using Amazon.S3.Model;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Soltelin.Common.Services
{
    public interface IAWSS3Service
    {
        Task<bool> Upload(string name, Stream stream);

        string Resolve(string name, bool ssl = true);

        Task<bool> Delete(string name);

        Task<IEnumerable<string>> ListFiles(string prefix, string delimiter = null);

        Task<IEnumerable<S3Object>> ListObjects(string prefix, string delimiter = null);

        Task<Stream> GetObject(string name, string versionId = null);

        Task<GetObjectResponse> GetObjectRaw(string name, string versionId = null);

        Task<GetObjectMetadataResponse> GetObjectMetadata(string name);

        Task<bool> ObjectExists(string name);
    }
}
