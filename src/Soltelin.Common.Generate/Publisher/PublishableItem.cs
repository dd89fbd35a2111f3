/*
 * Wraps a path to publish, together with whether it is required, and defaults to required when no
 * requirement is given.
 */
namespace Soltelin.Common.Generate.Publisher
{
    public class PublishableItem
    {
        public PublishableItem(string path, ItemRequirementEnum requirement = ItemRequirementEnum.required)
        {
            // A string path is converted to a TraversablePath so that both constructors store the
            // same property type.
            Path = new TraversablePath(path);
            Requirement = requirement;
        }

        public PublishableItem(TraversablePath path, ItemRequirementEnum requirement = ItemRequirementEnum.required)
        {
            Path = path;
            Requirement = requirement;
        }

        public TraversablePath Path { get; private set; }

        public ItemRequirementEnum Requirement { get; private set; }
    }
}
