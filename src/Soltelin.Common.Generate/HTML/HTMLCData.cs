/*
 * Holds the text of a CDATA section as a container node; ToString wraps Value in '<![CDATA[' and
 * ']]>' as given, with no escaping.
 */
using System;

namespace Soltelin.Common.Generate.HTML
{
    /// <summary>
    /// Represents the value of a CDATA section of an HTML document.
    /// </summary>
    public class HTMLCData : HTMLContainer, IHTMLText
    {
        private string value;

        public HTMLCData(string value)
        {
            this.value = value;
        }

        public HTMLCData(HTMLCData clone)
        {
            // The copy constructor goes through CloneTo, so the base class's copy runs before the
            // value is set.
            clone.CloneTo(this);
        }

        public HTMLCData() { }


        public string Value
        {
            get { return value; }
            set
            {
                this.value = value;
            }
        }

        protected override void CloneTo(HTMLContainer container)
        {
            // Targets of any other type are rejected before anything is copied.
            if (!(container is HTMLCData))
            {
                throw new System.Exception("Could not clone different types.");
            }
            base.CloneTo(container);
            (container as HTMLCData).value = value;
        }

        public override string ToString()
        {
            return "<![CDATA[" + Value + "]]>";
        }
    }
}
