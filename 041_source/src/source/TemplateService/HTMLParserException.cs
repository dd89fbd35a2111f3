using System;

namespace RadZen.Common.TemplateService.HTML
{
    public class HTMLParserException : System.Exception
    {
        public HTMLParserException(string msg) : base(msg)
        {
        }
    }
}
