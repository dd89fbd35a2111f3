/*
 * Carries the tenancy id, email address, key and endpoint URL passed to
 * IContentLibraryService.Configure.
 */
using System;

namespace Soltelin.Common.Services.OptionModels
{
    public class ContentLibraryOptions
    {
        public Guid? TenancyID { get; set; }
        public string EmailAddress { get; set; }
        public string Key { get; set; }
        public string EndpointUrl { get; set; }
    }
}
