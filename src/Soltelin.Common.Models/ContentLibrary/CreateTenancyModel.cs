/*
 * Carries the tenancy name, name and tag supplied when creating a content-library tenancy.
 */
namespace Soltelin.Common.Models.ContentLibrary
{
    public class CreateTenancyModel
    {
        public string TenancyName { get; set; }
        public string Name { get; set; }
        public string Tag { get; set; }
    }
}
