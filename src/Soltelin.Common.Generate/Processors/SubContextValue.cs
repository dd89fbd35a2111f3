/*
 * Holds a value together with an HTML element.
 */
using Soltelin.Common.Generate.HTML;

namespace Soltelin.Common.Generate.Processors
{
    public class SubContextValue
    {
        public object Value { get; set; }
        public HTMLElement Element { get; set; }
    }
}
