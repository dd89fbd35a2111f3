/*
 * Declares operations over tenancies and their users, named collections, and content stored by
 * collection and path. Configure takes endpoint, tenancy and key settings as
 * ContentLibraryOptions. Collections can be fetched or deleted by name or by Guid; content can be
 * read as a stream, saved with a content type and optional comment, moved to a new path, or
 * deleted.
 */
using Soltelin.Common.Models.ContentLibrary;
using Soltelin.Common.Services.OptionModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Soltelin.Common.Services
{
    public interface IContentLibraryService
    {
        void Configure(ContentLibraryOptions options);

        Task<CreateTenancyResult> CreateTenancy(string emailAddress, string name, string tag, string tenancyName);
        Task<ICollection<GetTenanciesResult>> GetTenancies();
        Task DeleteTenancy(Guid tenancyId);

        Task<CreateTenancyUserResult> AddTenancyUser(Guid tenancyId, string ownerKey, string emailAddress, string name, string tag);
        Task<ICollection<GetTenancyUserResult>> GetTenancyUsers(Guid tenancyId);
        Task DeleteTenancyUser(Guid tenancyId, Guid membershipId);

        Task<CreateCollectionResult> CreateCollection(string name, string partition = null);
        Task<GetCollectionResult> GetCollection(string name);
        Task<GetCollectionResult> GetCollection(Guid id);
        Task<IEnumerable<GetCollectionResultSlim>> GetCollections();
        Task DeleteCollection(string name);
        Task DeleteCollection(Guid id);

        Task<Stream> GetContent(string collection, string path);
        Task<FileUploadResult> SaveContent(string collection, string path, Stream content, string contentType, string comment = null);
        Task MoveContent(string collection, string path, string newPath);
        Task DeleteContent(string collection, string path);
    }
}
