/*
 * An element node that adds a singleton flag to the name and children inherited from HTMLNode. The
 * flag decides whether the element renders its children and a closing tag. An element can be
 * copied, removed from or replaced in its parent's child list, and rendered back to markup. Value
 * gathers only its text content.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Text;

namespace Soltelin.Common.Generate.HTML
{
    public class HTMLElement : HTMLNode
    {
        /// <summary>
        /// When true, only the opening tag is rendered.
        /// </summary>
        private bool singleton = true;

        private static System.Collections.Generic.HashSet<string> preferInline = new HashSet<string>(new string[]
            {
            "span"
        });

        public HTMLElement(string name, bool singleton = true) : base(name)
        {
            this.singleton = singleton;
        }

        public bool Singleton => singleton;

        public HTMLElement(HTMLElement clone)
        {
            // Copying goes through CloneTo, which copies the base state first and then the
            // singleton flag.
            clone.CloneTo(this);
        }

        public string Value
        {
            get
            {
                // Joins, with no separator, the Value of each container that implements IHTMLText,
                // in the order Containers returns them.
                var values = this.Containers().Where(descendent => descendent is IHTMLText).Select(container => (container as IHTMLText).Value);

                return string.Join("", values);
            }
        }

        protected override void CloneTo(HTMLContainer container)
        {
            if (!(container is HTMLElement))
            {
                throw new Exception("Could not clone differing types");
            }

            base.CloneTo(container);

            (container as HTMLElement).singleton = singleton;
        }

        public void Remove()
        {
            // Null means nothing is inserted, so the element is just taken out of its parent's
            // children. Nothing happens when Parent is null.
            this.ReplaceWith((IEnumerable<HTMLContainer>)null);
        }

        public void ReplaceWith(HTMLContainer element)
        {
            this.ReplaceWith(new[] { element });
        }

        /// <summary>
        /// Removes this element at its index among the parent's children and inserts the
        /// replacements at that same index in order, setting each replacement's Parent. The parent
        /// is read as an HTMLNode to reach its Children list.
        /// </summary>
        public void ReplaceWith(IEnumerable<HTMLContainer> elements)
        {
            if( Parent != null)
            {
                var siblings = ((Parent as HTMLNode).Children);

                var index = siblings.IndexOf(this);

                siblings.RemoveAt(index);

                if (elements != null)
                {


                    siblings.InsertRange(index, elements);

                    foreach( var element in elements)
                    {
                        element.Parent = Parent;
                    }

                }
            }
        }

        /// <summary>
        /// Attributes follow the name separated by single spaces, as in &lt;a href="x"
        /// target="y"&gt;. A non-singleton renders every child and then &lt;/name&gt;. A singleton
        /// renders only its opening tag and throws when Elements() is non-empty.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();

            builder.Append("<");
            builder.Append(this.Name);

            var attributes = this.Attributes().ToList();

            for (int i = 0; i < attributes.Count; i++)
            {
                if (i == 0)
                {
                    builder.Append(" ");
                }

                builder.Append(attributes[i].ToString());

                if (i < attributes.Count - 1)
                {
                    builder.Append(" ");
                }
            }

            builder.Append(">");

            if (!singleton)
            {
                var containers = Containers();

                foreach (var container in containers)
                {
                    builder.Append(container.ToString());
                }

                if (!this.Elements().Any())
                {
                    builder.Append($"</{this.Name}>");
                }
                else
                {
                    builder.Append($"</{this.Name}>");
                }
            }
            else if (singleton && this.Elements().Any())
            {
                throw new Exception("Singleton can not contain element children.");
            }

            return builder.ToString();
        }
    }
}
