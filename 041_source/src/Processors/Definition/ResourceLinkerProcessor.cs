/*
 * Rewrites resource references in link, img and script elements so they point at paths resolved
 * against the current page, and records each resolved path as a resource on the processor context.
 * Process copies the element into the page output first, lets the base processor handle the copy,
 * then edits the href or src attribute on that copy. Absolute URLs, protocol-relative URLs and
 * scheme-prefixed values are left as they are.
 */
using RadZen.Common.TemplateService.HTML;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Definition
{
    public class ResourceLinkerProcessor : BaseProcessor
    {
        private static string[] handlesHref = new string[] { "link" };
        private static string[] handlesSrc = new string[] { "img", "script" };
        /// <summary>
        /// Splits a reference at the first ? or #: "css/site.css?v=2#top" gives group 1
        /// "css/site.css" and group 2 "?v=2#top".
        /// </summary>
        private static Regex pathExpression = new Regex("^(.*?)([?#].*|$)", RegexOptions.Compiled);

        public override async Task<bool> Handles(HTMLElement element)
        {
            // Lower-casing makes the name check case-insensitive, so "IMG" is handled too.
            var name = element.Name.ToLower();
            return handlesHref.Contains(name) || handlesSrc.Contains(name);
        }

        public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            HTMLAttribute attribute = null;
            var name = element.Name.ToLower();

            // Edits go to the copy appended to the output, leaving the source element untouched.
            var newElement = new HTMLElement(element);
            pageContext.Append(newElement, targetParentElement, true);

            await base.Process(context, pageContext, newElement, null);

            // link elements use href; the other handled names, img and script, use src.
            if (handlesHref.Contains(name))
            {
                attribute = newElement.Attribute("href");
            }
            else
            {
                attribute = newElement.Attribute("src");
            }

            if (attribute != null)
            {
                if (attribute.Value.Contains("://") || attribute.Value.StartsWith("//")) return;
                // Skips values such as "mailto:x" or "data:image/png;..."; the scheme must be at
                // least two characters long, so "c:/file" is not skipped by this check.
                if (Regex.IsMatch(attribute.Value, "^[a-zA-Z][a-zA-Z0-9+.\\-]+:")) return;

                var match = pathExpression.Match(attribute.Value);

                if (match.Success == true)
                {
                    var relativePath = match.Groups[1].Value;
                    var slashPath = match.Groups[2].Value;

                    // A value like "#top" leaves group 1 empty, so nothing is recorded or
                    // rewritten.
                    if (string.IsNullOrWhiteSpace(relativePath) == false)
                    {
                        var path = new TraversablePath(relativePath);

                        // Relative paths are resolved through the page's own path, so the
                        // registered resource and the rewritten attribute carry the same resolved
                        // value.
                        if (path.IsRelative == true)
                        {
                            path = pageContext.Path.Relative(path);
                        }

                        context.AddResource(path);

                        StringBuilder newPath = new StringBuilder();
                        newPath.Append(path.ToString());

                        // The query or fragment is re-attached after resolution, e.g. the resolved
                        // css path followed by "?v=2#top".
                        if (string.IsNullOrWhiteSpace(slashPath) == false)
                        {
                            newPath.Append(slashPath);
                        }

                        attribute.SetValue(newPath.ToString());
                    }
                }
            }
        }
    }
}
