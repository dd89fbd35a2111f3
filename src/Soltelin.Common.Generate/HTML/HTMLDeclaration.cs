/*
 * A markup declaration read before the root element. It stores a name and a content type and
 * renders them back as "<!name type>", so DOCTYPE and html give <!DOCTYPE html>.
 */
using System;

namespace Soltelin.Common.Generate.HTML
{
    public class HTMLDeclaration 
    {
        string name;
        string type;

        public HTMLDeclaration(string name, string contentType)
        {
            this.name = name;
            this.type = contentType;
        }

        public string Name => this.name;
        
        public string Type => this.type;

        public override string ToString()
        {
            return $"<!{this.name} {this.type}>";
        }
    }
}
