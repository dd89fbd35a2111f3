using System;
using System.Linq;

namespace Soltelin.Common.Generate.HTML
{
    /// <summary>
    /// This class represents a string of text from
    /// a element in an XMLDocument. It is a subclass 
    /// of HTMLContainer.
    /// </summary>
    public class HTMLText : HTMLContainer, IHTMLText
    {
        /// <summary>
        /// The string for this text node
        /// </summary>
        private string value;

        /// <summary>
        /// The value may be null. ToString then returns null, which adds nothing when appended to a
        /// StringBuilder.
        /// </summary>
        public HTMLText(string value)
        {
            this.value = value;
        }

        /// <summary>
        /// The value is filled in by CloneTo on the source.
        /// </summary>
        public HTMLText(HTMLText clone)
        {
            clone.CloneTo(this);
        }

        public HTMLText() {}

        /// <summary>
        /// The value for this text node
        /// </summary>
        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>
        /// Copy method
        /// </summary>
        /// <param name="container">Container to clone to</param>
        protected override void CloneTo(HTMLContainer container)
        {
            // The target must be an HTMLText or a subclass of it.
            if (!(container is HTMLText))
            {
                throw new System.Exception("Could not clone different types.");
            }
            base.CloneTo(container);
            (container as HTMLText).value = value;
        }

        /// <summary>
        /// A string representation of the value
        /// </summary>
        /// <returns>The value text</returns>
        public override string ToString()
        {
            // The value is written verbatim into the parent element's markup. No characters are
            // escaped here.
            return value;
        }
    }
}
