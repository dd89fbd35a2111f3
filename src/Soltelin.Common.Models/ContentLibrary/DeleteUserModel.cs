/*
 * Identifies a user to delete by tenancy Guid and membership Guid.
 */
using System;

namespace Soltelin.Common.Models.ContentLibrary
{
    public class DeleteUserModel
    {
        public Guid TenancyId { get; set; }
        public Guid MembershipId { get; set; }
    }
}
