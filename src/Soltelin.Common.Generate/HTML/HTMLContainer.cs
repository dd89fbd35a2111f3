/*
 * Abstract base for every node in the HTML tree. It holds only the link to the parent container,
 * and CloneTo is the hook that subclasses override to copy their own state.
 */
namespace Soltelin.Common.Generate.HTML
{
    public abstract class HTMLContainer
    {

        private HTMLContainer parent;

        public HTMLContainer()
        {
        }

        public HTMLContainer Parent
        {
            get => this.parent;
            set
            {
                this.parent = value;
            }
        }

        protected virtual void CloneTo(HTMLContainer container)
        {
        }

    }
}
