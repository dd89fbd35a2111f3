/*
 * Returns the created tenancy's Guid together with a string user key.
 */
using System;

namespace Soltelin.Common.Models.ContentLibrary
{
    public class CreateTenancyResult
    {
        public Guid TenancyId { get; set; }
        public string UserKey { get; set; }
    }
}
