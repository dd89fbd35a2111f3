/*
 * Two values that mark an item as either required or optional.
 */
namespace Soltelin.Common.Generate.Publisher
{
    public enum ItemRequirementEnum
    {
        required,
        optional
    }
}
