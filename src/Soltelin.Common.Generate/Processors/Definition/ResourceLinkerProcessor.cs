/*
 * Copies link, img and script elements into the output and rewrites their href or src so local
 * references point to resolved resource paths. Each such path is also registered with the
 * processor context. Absolute URLs and values with a scheme prefix are left as they are.
 */
using System;
using Newtonsoft.Json;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Soltelin.Common.Generate.Extensions;
using Soltelin.Common.Helpers;
using Soltelin.Common.Generate.HTML;
using System.Linq;

namespace Soltelin.Common.Generate.Processors.Definition
{
    public class ResourceLinkerProcessor : BaseProcessor
    {
        private static string[] handlesHref = new String[] { "link" };
        private static string[] handlesSrc = new String[] { "img", "script" };

        /// <summary>
        /// Splits a reference at the first '?' or '#': "css/site.css?v=2#x" gives path
        /// "css/site.css" and extra "?v=2#x". The empty alternative lets it match any string.
        /// </summary>
        private static Regex pathExpression = new Regex(@"^(.*?)([?#].*|$)",RegexOptions.Compiled);

        public async override Task<Boolean> Handles(HTMLElement element)
        {
            var name = element.Name.ToLower();
            return handlesHref.Contains(name) || handlesSrc.Contains(name);
        }

        public async override Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement = null)
        {
            HTMLAttribute attr = null;
            string name = element.Name.ToLower();
            HTMLElement newElement = new HTMLElement(element);
            // The copy is appended with consolidation on and the attribute is rewritten on the
            // copy, so the template element itself stays unchanged.
            pageContext.Append(newElement, targetParentElement, consolidate: true);
            await base.Process(context, pageContext, newElement);
            if (handlesHref.Contains(name))
            {
                attr = newElement.Attribute("href");
            }
            else
            {
                attr = newElement.Attribute("src");
            }
            if (attr != null)
            {
                if(attr.Value.Contains("://") || attr.Value.StartsWith("//") || Regex.IsMatch(attr.Value, @"^[a-zA-Z][a-zA-Z0-9+.\-]+:"))
                {
                    return;
                }
                var relative = attr.Value;
                var matched = pathExpression.Match(relative);
                if(matched.Success)
                {
                    var path = matched.Groups[1].Value;
                    var extra = matched.Groups[2].Value;
                    // A reference made only of a fragment or query, such as "#top", has an empty
                    // path and is left unchanged.
                    if ( !String.IsNullOrWhiteSpace(path) )
                    {
                        TraversablePath tp = new TraversablePath(path);
                        if(tp.IsRelative)
                        {
                            tp = pageContext.Path.Relative(tp);
                        }
                        context.AddResource(tp);

                        StringBuilder sb = new StringBuilder();
                        sb.Append(tp.ToString());
                        if(!String.IsNullOrWhiteSpace(extra))
                        {
                            // The query or fragment is added back after the resolved path so it
                            // stays in the final link.
                            sb.Append(extra);
                        }
                        attr.SetValue(sb.ToString());
                    }
                }
            }
        }
    }
}
