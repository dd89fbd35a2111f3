using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Soltelin.Common.Models;
using Soltelin.Common.Models.ContentLibrary;
using Soltelin.Common.Services.OptionModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Soltelin.Common.Services.ContentLibrary
{
    /// <summary>
    /// The default implementation of the <see cref="IContentLibraryService"/> interface.
    /// </summary>
    public class ContentLibraryService : IContentLibraryService
    {
        private readonly ILogger<ContentLibraryService> logger;
        private readonly ContentLibraryOptions defaultOptions;

        /// <summary>
        /// Initializes a new instance of the <see cref="ContentLibraryService"/> class.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="logger">The logger.</param>
        public ContentLibraryService(Microsoft.Extensions.Options.IOptions<ContentLibraryOptions> options, ILogger<ContentLibraryService> logger)
        {
            // The injected options are kept as defaults that Configure falls back to, field by
            // field.
            this.defaultOptions = options.Value;
            this.tenancyId =defaultOptions.TenancyID;
            this.key = defaultOptions.Key;
            this.endpointUrl = defaultOptions.EndpointUrl;
            this.emailAddress = defaultOptions.EmailAddress;
            this.logger = logger;
        }

        /// <summary>
        /// Logs in to the content library.
        /// </summary>
        /// <exception cref="ContentLibraryException">Thrown when a Tenancy ID has not been provided.</exception>
        /// <exception cref="ContentLibraryException">Thrown when the connection to the content library could not be established.</exception>
        private async Task Establish()

        {
            // A new Session is created and connected only when none is held.
            if (this._session == null)
            {
                logger.LogDebug($"Establishing content library connection to {endpointUrl}");
                // The tenancy id is nullable at field level but is required to open a session.
                if (!this.tenancyId.HasValue)
                {
                    throw new ContentLibraryException("Tenancy ID is required.");
                }
                var session = new Session(this.endpointUrl, this.tenancyId.Value, this.emailAddress, this.key);

                await session.Connect();

                // Connect either throws or stores a token. This check also rejects a token whose
                // expiry already falls inside the buffer; that session is disposed before
                // throwing.
                if (!session.Connected)
                {
                    session.Dispose();
                    throw new ContentLibraryException($"Could not connect to Tenancy {this.tenancyId} at endpoint {this.endpointUrl}");
                }

                this._session = session;
            }
        }

        /// <summary>
        /// Returns the session.  If the session has not been established, it will be established before returning it.
        /// </summary>
        /// <returns>A <see cref="Session"/> to the content library.</returns>
        private async Task<Session> GetSession()
        {
            // The session is handed to the caller and the field is cleared, so each call owns and
            // disposes a fresh Session. Every public call therefore requests a new token.
            await Establish();

            var session = _session;
            _session = null;
            return session;
        }

        /// <summary>
        /// Configures the service.
        /// </summary>
        /// <param name="options">The options.</param>
        public void Configure(ContentLibraryOptions options)
        {
            // Each null option falls back to the injected default, not to the value from a
            // previous Configure call.
            this.tenancyId = options.TenancyID ?? defaultOptions.TenancyID;
            this.key = options.Key ?? defaultOptions.Key;
            this.endpointUrl = options.EndpointUrl ?? defaultOptions.EndpointUrl;
            this.emailAddress = options.EmailAddress ?? defaultOptions.EmailAddress;
        }

        /// <summary>
        /// Creates a tenancy.
        /// </summary>
        /// <param name="emailAddress">The owner's email address.</param>
        /// <param name="name">The owner's name.</param>
        /// <param name="tag">A tag for the owner.</param>
        /// <param name="tenancyName">The name of the tenancy to create; defaults to a randomly generated name.</param>
        /// <returns>A <see cref="CreateTenancyResult"/>.</returns>
        /// <exception cref="ContentLibraryException">Thrown when the call to the API was unsuccessful.</exception>
        public async Task<CreateTenancyResult> CreateTenancy(string emailAddress, string name, string tag, string tenancyName)
        {
            // This call uses its own HttpClient and sends no token or user headers, so it needs no
            // tenancy id or key.
            HttpClient client = new HttpClient();

            HttpRequestMessage request = new HttpRequestMessage
            {
                RequestUri = new Uri(endpointUrl + "/api/tenancy"),
                Method = HttpMethod.Post,
            };

            CreateTenancyModel createTenancy = new CreateTenancyModel()
            {
                Name = name,
                Tag = tag,
                TenancyName = tenancyName
            };

            request.Content = new StringContent(JsonConvert.SerializeObject(createTenancy), Encoding.UTF8, "application/json");

            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Method = HttpMethod.Post;

            using HttpResponseMessage response = await client.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                throw new ContentLibraryException(response.StatusCode.ToString());
            }
            else
            {
                SuccessResult<CreateTenancyResult> result = JsonConvert.DeserializeObject<SuccessResult<CreateTenancyResult>>(await response.Content.ReadAsStringAsync());
                if (result.Success)
                {
                    // The new tenancy id and key are kept only where none is configured. Only then
                    // do later calls target the new tenancy.
                    this.tenancyId = this.tenancyId ?? result.Value.TenancyId;
                    this.key = this.key ?? result.Value.UserKey;
                    return result.Value;
                }
                else
                {
                    throw new ContentLibraryException(result.Messages);
                }
            }
        }

        /// <summary>
        /// Gets the list of tenancies owned by the user.
        /// </summary>
        /// <returns>A list of <see cref="GetTenanciesResult"/>.</returns>
        /// <exception cref="ContentLibraryException">Thrown when the call to the API was unsuccessful.</exception>
        public async Task<ICollection<GetTenanciesResult>> GetTenancies()
        {
            // The using disposes the session, and its HttpClient, when the method returns.
            using var session = await GetSession();
            var result = await session.GetJsonAsync<SuccessResult<ICollection<GetTenanciesResult>>>("api/tenancy");
            if (result.Success)
            {
                return result.Value;
            }
            else
            {
                throw new ContentLibraryException(result.Messages);
            }
        }

        /// <summary>
        /// Deletes the tenancy.
        /// </summary>
        /// <param name="tenancyId">The tenancy identifier.</param>
        /// <exception cref="ContentLibraryException">Thrown when the call to the API was unsuccessful.</exception>
        public async Task DeleteTenancy(Guid tenancyId)
        {
            using var session = await GetSession();
            var result = await session.DeleteJsonAsync<SuccessResult<bool>>($"api/tenancy/{tenancyId}");
            if (!result.Success)
            {
                throw new ContentLibraryException(result.Messages);
            }
        }

        /// <summary>
        /// Adds an existing tenancy user to the tenancy.
        /// </summary>
        /// <param name="tenancyId">The tenancy identifier.</param>
        /// <param name="ownerKey">The owner key.</param>
        /// <param name="emailAddress">The user's email address.</param>
        /// <param name="name">The user's name.</param>
        /// <param name="tag">The user's tag.</param>
        /// <returns>A <see cref="CreateTenancyUserResult"/>.</returns>
        /// <exception cref="ContentLibraryException">Thrown when the call to the API was unsuccessful.</exception>
        public async Task<CreateTenancyUserResult> AddTenancyUser(Guid tenancyId, string ownerKey, string emailAddress, string name, string tag)
        {
            using var session = await GetSession();
            SuccessResult<CreateTenancyUserResult> result = await session.PostJsonAsync<SuccessResult<CreateTenancyUserResult>>("api/tenancy/user", new CreateTenancyUserModel()
            {
                Email = emailAddress,
                Name = name,
                Tag = tag,
                TenancyId = tenancyId
            });

            if (result.Success)
            {
                return result.Value;
            }
            else
            {
                throw new ContentLibraryException(result.Messages);
            }
        }

        /// <summary>
        /// Gets all tenancy users.
        /// </summary>
        /// <param name="tenancyId">The tenancy identifier.</param>
        /// <returns>A collection of <see cref="GetTenancyUserResult"/>.</returns>
        /// <exception cref="ContentLibraryException">Thrown when the call to the API was unsuccessful.</exception>
        public async Task<ICollection<GetTenancyUserResult>> GetTenancyUsers(Guid tenancyId)
        {
            using var session = await GetSession();
            var result = await session.GetJsonAsync<SuccessResult<ICollection<GetTenancyUserResult>>>($"api/tenancy/{tenancyId}/user");
            if (result.Success)
            {
                return result.Value;
            }
            else
            {
                throw new ContentLibraryException(result.Messages);
            }
        }

        /// <summary>
        /// Deletes the tenancy user.
        /// </summary>
        /// <param name="tenancyId">The tenancy identifier.</param>
        /// <param name="membershipId">The membership identifier.</param>
        /// <exception cref="ContentLibraryException">Thrown when the call to the API was unsuccessful.</exception>
        public async Task DeleteTenancyUser(Guid tenancyId, Guid membershipId)
        {
            using var session = await GetSession();
            var result = await session.DeleteJsonAsync<SuccessResultModel>($"api/tenancy/{tenancyId}/user/{membershipId}");
            if (!result.Success)
            {
                throw new ContentLibraryException(result.Messages);
            }
        }

        /// <summary>
        /// Creates a content collection.
        /// </summary>
        /// <param name="name">The name of the collection.</param>
        /// <param name="partition">The logical partition in which to store the collection.</param>
        /// <returns>A <see cref="CreateCollectionResult"/>.</returns>
        /// <exception cref="ContentLibraryException">Thrown when the call to the API was unsuccessful.</exception>
        public async Task<CreateCollectionResult> CreateCollection(string name, string partition = null)
        {
            using var session = await GetSession();
            CreateCollectionModel model = new CreateCollectionModel()
            {
                Name = name,
                Partition = partition
            };

            var result = await session.PostJsonAsync<SuccessResult<CreateCollectionResult>>("api/collection", model);
            if (result.Success)
            {
                return result.Value;
            }
            else
            {
                throw new ContentLibraryException(result.Messages);
            }
        }

        /// <summary>
        /// Gets the collection by name.
        /// </summary>
        /// <param name="name">The name of the collection.</param>
        /// <returns>A <see cref="GetCollectionResult"/>.</returns>
        /// <exception cref="ContentLibraryException">Thrown when the call to the API was unsuccessful.</exception>
        public async Task<GetCollectionResult> GetCollection(string name)
        {
            using var session = await GetSession();
            // The name is inserted into the route as is, without escaping.
            SuccessResult<GetCollectionResult> result = await session.GetJsonAsync<SuccessResult<GetCollectionResult>>("api/collection/" + name);
            if (result.Success)
            {
                return result.Value;
            }
            else
            {
                throw new ContentLibraryException(result.Messages);
            }
        }

        /// <summary>
        /// Gets the collection.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>A <see cref="GetCollectionResult"/>.</returns>
        /// <exception cref="ContentLibraryException">Thrown when the call to the API was unsuccessful.</exception>
        public async Task<GetCollectionResult> GetCollection(Guid id)
        {
            using var session = await GetSession();
            SuccessResult<GetCollectionResult> result = await session.GetJsonAsync<SuccessResult<GetCollectionResult>>("api/collection/" + id.ToString());
            if (result.Success)
            {
                return result.Value;
            }
            else
            {
                throw new ContentLibraryException(result.Messages);
            }
        }

        /// <summary>
        /// Gets all collections.
        /// </summary>
        /// <returns>A collection of <see cref="GetCollectionResultSlim"/>.</returns>
        /// <exception cref="ContentLibraryException">Thrown when the call to the API was unsuccessful.</exception>
        public async Task<IEnumerable<GetCollectionResultSlim>> GetCollections()
        {
            using var session = await GetSession();
            SuccessResult<IEnumerable<GetCollectionResultSlim>> result = await session.GetJsonAsync<SuccessResult<IEnumerable<GetCollectionResultSlim>>>("api/collection");
            if (result.Success)
            {
                return result.Value;
            }
            else
            {
                throw new ContentLibraryException(result.Messages);
            }
        }

        /// <summary>
        /// Deletes the collection and all files contained in it.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <exception cref="ContentLibraryException">Thrown when the call to the API was unsuccessful.</exception>
        public async Task DeleteCollection(string name)
        {
            using var session = await GetSession();
            var result = await session.DeleteJsonAsync<SuccessResultModel>("api/collection/" + name);
            if (!result.Success)
            {
                throw new ContentLibraryException(result.Messages);
            }
        }

        /// <summary>
        /// Deletes the collection and all files contained in it.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <exception cref="ContentLibraryException">Thrown when the call to the API was unsuccessful.</exception>
        public async Task DeleteCollection(Guid id)
        {
            using var session = await GetSession();
            var result = await session.DeleteJsonAsync<SuccessResultModel>($"api/collection/{id}");
            if (!result.Success)
            {
                throw new ContentLibraryException(result.Messages);
            }
        }

        /// <summary>
        /// Gets the content as a stream by the specified content collection and path.
        /// </summary>
        /// <param name="collection">The collection name or identifier.</param>
        /// <param name="path">The full path to the object.</param>
        /// <returns>A <see cref="Stream"/>.</returns>
        public async Task<Stream> GetContent(string collection, string path)
        {
            using var session = await GetSession();
            // The stream is a MemoryStream and is returned positioned at its start.
            Stream contentStream = await session.GetContentAsync("api/content/" + collection + "/" + path.TrimStart('/'));
            contentStream.Seek(0, SeekOrigin.Begin);
            return contentStream;
        }

        /// <summary>
        /// Uploads and saves the content to the specified path in the content collection.
        /// </summary>
        /// <param name="collection">The collection name or identifier.</param>
        /// <param name="path">The full path to the object.</param>
        /// <param name="content">The content as a Stream.</param>
        /// <param name="contentType">The MIME type of the content.</param>
        /// <param name="comment">An optional comment.</param>
        /// <returns>A <see cref="FileUploadResult"/>.</returns>
        /// <exception cref="ContentLibraryException">Thrown when the call to the API was unsuccessful.</exception>
        public async Task<FileUploadResult> SaveContent(string collection, string path, Stream content, string contentType, string comment = null)
        {
            using var session = await GetSession();
            // Rewound so that the whole content is uploaded. A non-seekable stream makes Seek
            // throw NotSupportedException.
            content.Seek(0, SeekOrigin.Begin);
            var result = await session.PostUploadContentAsync<SuccessResult<FileUploadResult>>("api/content/" + collection + "/" + path.TrimStart('/'), contentType, content, comment);
            if (result.Success)
            {
                return result.Value;
            }
            else
            {
                throw new ContentLibraryException(result.Messages);
            }
        }

        /// <summary>
        /// Moves content within a collection. The route is built from the current path, and the
        /// body also carries the collection and both paths.
        /// </summary>
        public async Task MoveContent(string collection, string path, string newPath)
        {
            using var session = await GetSession();
            FileMoveModel model = new FileMoveModel()
            {
                CollectionNameOrId = collection,
                Path = path,
                NewPath = newPath
            };

            // Only leading slashes are trimmed from the path, so exactly one slash follows the
            // collection in the route.
            var result = await session.PostJsonAsync<SuccessResultModel>("api/content/move/" + collection + "/" + path.TrimStart('/'), model);
            if (!result.Success)
            {
                throw new ContentLibraryException(result.Messages);
            }
        }

        /// <summary>
        /// Deletes content from the content library.
        /// </summary>
        /// <param name="collection">The collection name or identifier.</param>
        /// <param name="path">The full path to the object.</param>
        /// <exception cref="ContentLibraryException">Thrown when the call to the API was unsuccessful.</exception>
        public async Task DeleteContent(string collection, string path)
        {
            using var session = await GetSession();
            var result = await session.DeleteJsonAsync<SuccessResultModel>("api/content/" + collection + "/" + path.TrimStart('/'));
            if (!result.Success)
            {
                throw new ContentLibraryException(result.Messages);
            }
        }

        /// <summary>
        /// Set from the injected options, replaced by Configure, and filled by CreateTenancy when
        /// still unset.
        /// </summary>
        private Guid? tenancyId;
        private string key;
        private string endpointUrl;
        private string emailAddress;
        /// <summary>
        /// Non-null only between Establish and GetSession handing it over.
        /// </summary>
        private Session _session;
    }
}
