/*
 * Expands a <component tag="..."> element by rendering the named component's content in its place.
 * Inside a fresh page scope, the element's other attributes become local variables and a unique
 * componentId is added. Each top-level element of the component is then cloned, has its
 * componentView placeholders replaced by the caller's children, and is handed to whichever
 * processor the factory finds, with the component's own path pushed so relative references resolve
 * against it. The scope is ended in the finally block, so these variables do not outlive the
 * component even when processing throws.
 */
using System;
using Newtonsoft.Json;
using System.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Soltelin.Common.Generate.Extensions;
using Soltelin.Common.Helpers;
using Soltelin.Common.Generate.HTML;
using System.Linq;

namespace Soltelin.Common.Generate.Processors.Consolidate
{
    public class ConsolidateComponentsProcessor : IProcessor
    {
        /// <summary>
        /// Splits an attribute name at its first dot: "data.json" gives name "data" and extension
        /// "json", "title" gives "title" with an empty extension, and "a.b.json" gives "a" with
        /// "b.json".
        /// </summary>
        private static Regex variableExtension = new Regex(@"^([^.]*)(?:[.](.*)){0,1}$");

        public async Task<Boolean> Handles(HTMLElement element)
        {
            return element.Name.Equals("component", StringComparison.CurrentCultureIgnoreCase);
        }


        public async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement = null)
        {
            string name = element.Attribute("tag").Value;
            try
            {
                pageContext.StartScope();

                foreach (var attribute in element.Attributes().Where(attribute => !attribute.Name.Equals("tag", StringComparison.CurrentCultureIgnoreCase)))
                {
                    var extensionMatch = variableExtension.Match(attribute.Name);
                    if (extensionMatch.Success)
                    {
                        string attributeName = extensionMatch.Groups[1].Value;
                        string attributeExtension = extensionMatch.Groups[2].Value;
                        if (String.IsNullOrWhiteSpace(attributeExtension))
                        {
                            pageContext.DefineLocal(attributeName, ConsolidateVariablesHelper.ConsolidateString(attribute.Value, pageContext.Defines));
                        }
                        else
                        {
                            // Only "json" and "define" are acted on; any other extension, such as
                            // "b.json" above, defines nothing.
                            switch (attributeExtension)
                            {
                                case "json":
                                    // The value is a file path relative to the current page; its
                                    // text is parsed as JSON and stored as an object.
                                    TraversablePath path = pageContext.Path.Relative(attribute.Value);
                                    string content = await context.Loader.Load(path);
                                    pageContext.DefineLocal(attributeName, JsonConvert.DeserializeObject(content));
                                    break;
                                case "define":
                                    // The value is a dotted field path looked up in the existing
                                    // defines, so the local receives that value rather than text.
                                    pageContext.DefineLocal(attributeName, DottedFieldMapper.Get(attribute.Value, pageContext.Defines));
                                    break;
                            }
                        }
                    }
                }

                // The "c" prefix makes the id start with a letter, since a Guid string may begin
                // with a digit.
                pageContext.DefineLocal("componentId", "c" + Guid.NewGuid().ToString());

                // If no component has this name, nothing is rendered for the element.
                PageContext componentContext = pageContext.Component(name);
                if (componentContext != null)
                {
                    foreach (var componentElement in componentContext.Content)
                    {
                        // Working on a clone leaves the stored component content unchanged for
                        // later uses of the same component.
                        var clone = new HTMLElement(componentElement);
                        foreach (var descendent in clone.Descendents())
                        {
                            if (descendent is HTMLElement && (descendent as HTMLElement).Name.Equals("componentView", StringComparison.CurrentCultureIgnoreCase))
                            {
                                (descendent as HTMLElement).ReplaceWith(element.Children);
                            }
                        }

                        IProcessor proc = await context.Factory.Find(clone);
                        // The push and pop bracket each child so that relative references inside
                        // it resolve against the component's file, not the page.
                        pageContext.PushPath(componentContext.Path);
                        await proc.Process(context, pageContext, clone, targetParentElement);
                        pageContext.PopPath();
                    }
                }
            }
            finally
            {
                pageContext.EndScope();
            }
        }
    }
}
