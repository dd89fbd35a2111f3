/*
 * Carries the tenancy Guid used to request that tenancy's users.
 */
using System;

namespace Soltelin.Common.Models.ContentLibrary
{
    public class GetTenacyUserModel
    {
        public Guid TenancyId { get; set; }
    }
}
