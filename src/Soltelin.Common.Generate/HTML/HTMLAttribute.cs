/*
 * Holds one attribute of an HTML element: its name, an optional value and the quote style it was
 * read with. It renders that state back to markup. The copy constructor duplicates all three
 * fields. Value can only be changed through SetValue.
 */
using System;


namespace Soltelin.Common.Generate.HTML
{
    public class HTMLAttribute
    {
        string name;
        string value;
        QuoteStyleEnum quoteStyle = QuoteStyleEnum.doubleQuote;

        public HTMLAttribute(string name, string value, QuoteStyleEnum quoteStyle)
        {
            this.name = name;
            this.value = value;
            this.quoteStyle = quoteStyle;
        }

        public HTMLAttribute(HTMLAttribute clone)
        {
            this.name = clone.name;
            this.value = clone.value;
            this.quoteStyle = clone.quoteStyle;
        }

        public string Name
        {
            get => name;
            set => name = value;
        }

        public string Value
        {
            get => value;
            private set
            {
                this.value = value;
            }
        }

        public void SetValue(string value)
        {
            this.value = value;
        }

        /// <summary>
        /// A blank or whitespace-only value renders the bare name, so "disabled" with an empty
        /// value gives disabled. Double-quote and none styles both render in double quotes, so
        /// width with value 10 gives width="10". Single-quote style gives width='10'. Any other
        /// enum value throws.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(this.value))
            {
                if (this.quoteStyle == QuoteStyleEnum.doubleQuote || this.quoteStyle == QuoteStyleEnum.none)
                {
                    return this.Name + "=\"" + this.value + "\"";
                }
                else if (this.quoteStyle == QuoteStyleEnum.singleQuote)
                {
                    return this.Name + "='" + this.value + "'";
                }

                throw new Exception("Quote style was not known.");
            }

            return this.Name ?? "";
        }
    }
}
