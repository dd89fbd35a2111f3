/*
 * Data shapes for tenancy users: the result of looking up a user, with user and membership ids,
 * and the input for creating a user in a tenancy.
 */
using System;

namespace Soltelin.Common.Models.ContentLibrary
{
    public class GetTenancyUserResult
    {
        public Guid UserId { get; set; }
        public Guid MembershipId { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string Tag { get; set; }
    }

    public class CreateTenancyUserModel
    {
        public Guid TenancyId { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string Tag { get; set; }
    }
}
