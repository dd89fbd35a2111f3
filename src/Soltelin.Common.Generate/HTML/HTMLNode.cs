using System;
using System.Collections.Generic;
using System.Linq;

namespace Soltelin.Common.Generate.HTML
{
    /// <summary>
    /// An html node is the basic unit of xml. It is a parent of other nodes
    /// and has a name and attributes.
    /// </summary>
    public abstract class HTMLNode : HTMLContainer

    {
        /// <summary>
        /// Create an html node
        /// </summary>
        /// <param name="name">Name of node</param>
        public HTMLNode(string name)
        {
            this.name = name;
        }

        public HTMLNode() { }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="clone">Instance to clone</param>
        public HTMLNode(HTMLNode clone)
        {
            clone.CloneTo(this);
        }

        private string name;

        /// <summary>
        /// Name of node
        /// </summary>
        public string Name
        {
            get { return name; }
        }


        /// <summary>
        /// List of child nodes
        /// </summary>
        private List<HTMLContainer> elements = new List<HTMLContainer>();

        /// <summary>
        /// Collection of child containers 
        /// </summary>
        public List<HTMLContainer> Children
        {
            get { return elements; }
        }

        /// <summary>
        /// Collection of "attributes" apparent on opening tag
        /// </summary>
        private List<HTMLAttribute> attributes = new List<HTMLAttribute>();

        /// <summary>
        /// Clone this instance to the passed container.
        /// </summary>
        /// <param name="container">Container to clone into</param>
        protected override void CloneTo(HTMLContainer container)
        {
            if (container as HTMLNode == null)
            {
                throw new System.Exception("Could not clone varying types");
            }
            base.CloneTo(container);
            (container as HTMLNode).name = name;
            // Each attribute is copied, so later edits on the clone do not reach the source.
            foreach (HTMLAttribute attribute in attributes)
            {
                (container as HTMLNode).AddAttribute(new HTMLAttribute(attribute));
            }
            // Children are copied recursively through their copy constructors. Only HTMLElement,
            // HTMLText and HTMLCData children are copied; any other container type is left out.
            // Add sets each copy's Parent to the clone.
            foreach (HTMLContainer element in elements)
            {
                if (element as HTMLElement != null)
                {
                    (container as HTMLNode).Add(new HTMLElement(element as HTMLElement));
                }
                if (element as HTMLText != null)
                {
                    (container as HTMLNode).Add(new HTMLText(element as HTMLText));
                }
                if (element as HTMLCData != null)
                {
                    (container as HTMLNode).Add(new HTMLCData(element as HTMLCData));
                }
            }
        }

        /// <summary>
        /// Remove all child containers
        /// </summary>
        public void ClearChildren()
        {
            // The removed children keep their Parent reference.
            this.elements.Clear();
        }

        /// <summary>
        /// Add an attribute to a container
        /// </summary>
        /// <param name="attribute">Attribute to add</param>
        public void AddAttribute(HTMLAttribute attribute)
        {
            // Duplicate names are not checked. Two attributes with the same name make
            // Attribute(name) throw.
            attributes.Add(attribute);
        }

        /// <summary>
        /// Get enumerable collection of container children of this node.
        /// Empty if no containers.
        /// </summary>
        /// <returns>Containers within this container</returns>
        public IEnumerable<HTMLContainer> Containers()
        {
            // Returns the live list, not a copy.
            return elements;
        }

        /// <summary>
        /// Get enumerable collection of child nodes of this node.
        /// Empty if no child nodes.
        /// </summary>
        /// <returns>Child nodes</returns>
        public IEnumerable<HTMLNode> Nodes()
        {
            // Direct children only. Text and other non-node containers are skipped.
            return elements.Where(element => element as HTMLNode != null).Select(element => element as HTMLNode);
        }

        /// <summary>
        /// Get enumerable collection of child nodes of this node.
        /// Empty if no child nodes.
        /// </summary>
        /// <param name="name">Name of node</param>
        /// <returns>Child nodes</returns>
        public IEnumerable<HTMLNode> Nodes(string name)
        {
            // Names are compared ignoring case under the current culture.
            return Nodes().Where(node => node.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Get enumerable collection of attributes to this element.
        /// </summary>
        /// <returns>Attributes defined on this element</returns>
        public IEnumerable<HTMLAttribute> Attributes()
        {
            return attributes;
        }

        /// <summary>
        /// Retrieve a specific attribute
        /// </summary>
        /// <param name="name">Name of attribute</param>
        /// <returns>The attribute or null</returns>
        public HTMLAttribute Attribute(string name)
        {
            // Returns null when no attribute matches. SingleOrDefault throws
            // InvalidOperationException when more than one matches, ignoring case.
            return Attributes().Where(attribute => attribute.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)).SingleOrDefault();
        }

        /// <summary>
        /// Return a collection of elements. Empty if there are not children elements.
        /// </summary>
        /// <returns>Child elements</returns>
        public IEnumerable<HTMLElement> Elements()
        {
            return elements.Where(element => element as HTMLElement != null).Select(element => element as HTMLElement);
        }

        /// <summary>
        /// Return a collection of elements based on name. Empty if
        /// no children elements match.
        /// </summary>
        /// <param name="name">Name used to filter collection</param>
        /// <returns>Child elements with given name</returns>
        public IEnumerable<HTMLElement> Elements(string name)
        {
            return Elements().Where(element => element.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Returns an enumerable collection of containers below this one.
        /// Empty if no children.
        /// </summary>
        /// <returns>Child containers</returns>
        public IEnumerable<HTMLContainer> Descendents()
        {
            // The order is breadth-first per level, not document order. For A with children B
            // (child c) and D, the result is B, D, c.
            List<HTMLContainer> nodes = new List<HTMLContainer>();
            nodes.AddRange(elements);
            foreach (HTMLContainer node in elements.Where(e => e as HTMLNode != null))
            {
                nodes.AddRange((node as HTMLNode).Descendents());
            }
            return nodes;
        }

        /// <summary>
        /// Returns an enumerable collection of nodes below this one with the specified name.
        /// </summary>
        /// <param name="name">Name of decendents</param>
        /// <returns>Containers below this one with the name specified</returns>
        public IEnumerable<HTMLNode> Descendents(string name)
        {
            return Descendents().Where(node => node as HTMLNode != null).Where(node => (node as HTMLNode).Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)).Select(node => node as HTMLNode);
        }

        /// <summary>
        /// Adds a container to this node
        /// </summary>
        /// <param name="node">Node to add</param>
        public void Add(HTMLContainer node)
        {
            // The node is not taken out of any earlier parent's list. Adding it to two nodes
            // leaves it in both, with Parent set to the last one.
            node.Parent = this;
            elements.Add(node);
        }

        /// <summary>
        /// Set or remove specified attribute.
        /// </summary>
        /// <param name="name">Name of attribute</param>
        /// <param name="value">Value of attribute. If this is null, the attribute is removed.</param>
        public void SetAttribute(string name, string value)
        {
            // The lookup ignores case, so an existing attribute keeps its original name casing
            // when its value changes.
            HTMLAttribute attribute = Attribute(name);
            if (attribute == null)
            {
                if (value == null)
                {
                    return;
                }
                // New attributes are always written with double quotes.
                attribute = new HTMLAttribute(name, value, QuoteStyleEnum.doubleQuote);
                attributes.Add(attribute);
            }
            else
            {
                if (value == null)
                {
                    attributes.Remove(attribute);
                }
                else
                {
                    attribute.SetValue(value);
                }
            }
        }
    }
}
