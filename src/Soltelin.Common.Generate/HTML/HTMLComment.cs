using System;

namespace Soltelin.Common.Generate.HTML
{
    /// <summary>
    /// Container for HTML comments.
    /// </summary>
    public class HTMLComment : HTMLContainer, IHTMLText
    {
        private string value;

        /// <summary>
        /// Create instance
        /// </summary>
        /// <param name="value">Value of comment</param>
        public HTMLComment(string value)
        {
            this.value = value;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="clone">Instance to copy</param>
        public HTMLComment(HTMLComment clone)
        {
            // Copying runs through CloneTo, so each level of the class hierarchy copies its own
            // fields.
            clone.CloneTo(this);
        }

        /// <summary>
        /// Leaves Value null, and ToString then writes an empty comment "&lt;!----&gt;".
        /// </summary>
        public HTMLComment() { }

        /// <summary>
        /// Value of comment
        /// </summary>
        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>
        /// Copy this instance to the passed container.
        /// </summary>
        /// <param name="container">Container to copy to</param>
        protected override void CloneTo(HTMLContainer container)
        {
            if (!(container is HTMLComment))
            {
                // The target must be an HTMLComment, because the value field belongs to this
                // class.
                throw new System.Exception("Could not clone different types.");
            }
            base.CloneTo(container);
            (container as HTMLComment).value = value;
        }

        /// <summary>
        /// String representation of instance
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            // The value is written between the markers exactly as stored.
            return "<!--" + Value + "-->";
        }
    }
}
