/*
 * Expands a component usage element into the content of a named component definition. Attributes
 * other than tag become locals in a new page scope, along with a generated componentId. Each
 * top-level node of the definition is then copied, any componentView placeholders in it are
 * replaced by the usage element's own children, and the copy is dispatched to whichever processor
 * the factory finds for it. The definition's path is pushed around each dispatch, and the scope is
 * ended in a finally block.
 */
using Newtonsoft.Json;
using RadZen.Common.TemplateService.HTML;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Consolidate
{
    public class ConsolidateComponentsProcessor : IProcessor
    {
        /// <summary>
        /// Group 1 is everything before the first dot and group 2 everything after it. So
        /// "items.json" gives variable items with option json, "title" gives title with an empty
        /// option, and "a.b.c" gives a with option "b.c", which the switch below ignores.
        /// </summary>
        private static Regex variableExtension = new Regex("^([^.]*)(?:[.](.*)){0,1}$");

        public async Task<bool> Handles(HTMLElement element)
        {
            return element.Name.Equals("component", StringComparison.CurrentCultureIgnoreCase);
        }

        public async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            // The tag attribute names the component definition looked up further down, and it is
            // excluded from the parameters.
            var name = element.Attribute("tag").Value;

            try
            {
                // The scope is opened inside the try so the finally below closes it on every exit,
                // including when loading a json resource or a child processor throws.
                pageContext.StartScope();

                // Each of the parameters.
                foreach (var attribute in element.Attributes().Where(attribute => attribute.Name.Equals("tag", StringComparison.CurrentCultureIgnoreCase) == false))
                {
                    var pair = variableExtension.Match(attribute.Name);
                    if (pair.Success == true)
                    {
                        var variable = pair.Groups[1].Value;
                        var option = pair.Groups[2].Value;
                        if (string.IsNullOrWhiteSpace(option) == true)
                        {
                            // This is a string.
                            pageContext.DefineLocal(variable, ConsolidateVariablesHelper.ConsolidateString(attribute.Value, pageContext.Defines));
                        }
                        else
                        {
                            switch (option)
                            {
                                case "json":
                                    {
                                        // Attempts to load a resource and set it as a json object.
                                        var stream = await context.Loader.Load(pageContext.Path.Relative(attribute.Value));
                                        pageContext.DefineLocal(variable, JsonConvert.DeserializeObject(stream));
                                    }
                                    break;
                                case "define":
                                    {
                                        // Attempts to find a dotted variable path and map it.
                                        pageContext.DefineLocal(variable, DottedFieldMapper.Get(attribute.Value, pageContext.Defines));
                                    }
                                    break;
                                // Any other option defines nothing for this attribute.
                                default: break;
                            }
                        }
                    }
                }
                
                // Unique id for component data
                pageContext.DefineLocal("componentId", "c" + System.Guid.NewGuid().ToString());

                // Process each element in the component.
                var definition = pageContext.Component(name);
                // A name with no definition produces no output from this element.
                if (definition != null)
                {
                    foreach (var childElement in definition.Content)
                    {
                        // Copy the element.
                        var newElement = new HTMLElement(childElement);

                        // Each componentView found in the copied node is replaced by the children
                        // of the usage element, which is how content written inside the component
                        // tag lands in its template.
                        foreach (var found in newElement.Descendents())
                        {
                            if (found is HTMLElement && ((found as HTMLElement).Name.Equals("componentView", StringComparison.CurrentCultureIgnoreCase) == true))
                            {
                                // If the found element has the component tag, replace it 
                                // with the template containing elements.
                                (found as HTMLElement).ReplaceWith(element.Children);
                            }
                        }

                        // Find the component processor.
                        var processor = await context.Factory.Find(newElement);

                        // Push the new path.
                        pageContext.PushPath(definition.Path);

                        // Process the element.
                        await processor.Process(context, pageContext, newElement, targetParentElement);

                        // Pop the new path.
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
