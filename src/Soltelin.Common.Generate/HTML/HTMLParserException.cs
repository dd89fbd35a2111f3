/*
 * Signals malformed markup; Parse throws it when input ends inside an unfinished construct.
 */
using System;

namespace Soltelin.Common.Generate.HTML
{
    public class HTMLParserException : System.Exception
    {
        public HTMLParserException(string msg) : base(msg)
        {
        }
    }
}
