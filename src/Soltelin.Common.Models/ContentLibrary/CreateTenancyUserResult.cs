/*
 * Returns both Guids produced by creating a tenancy user: user and membership.
 */
using System;

namespace Soltelin.Common.Models.ContentLibrary
{
    public class CreateTenancyUserResult
    {
        public Guid UserId { get; set; }
        public Guid MembershipId { get; set; }
    }
}
