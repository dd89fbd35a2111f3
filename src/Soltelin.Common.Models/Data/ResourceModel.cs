/*
 * Identifies a data resource by name only.
 */
namespace Soltelin.Common.Models.Data
{
    public class ResourceModel
    {
        public ResourceModel() { }
        public string Name { get; set; }
    }
}
