/*
 * Renders the context element of an enclosing iteration once for each item of a field, which
 * allows nested data to be rendered recursively. It finds the named sub-context (default
 * "forEach") and reads that element's "var" and "in" attributes. This element's own "in" can
 * override the field to walk. For each item it pushes a sub-context and rebinds the loop variable,
 * passes the context element to the base Process, and then releases the sub-context and restores
 * the variable. Missing fields are skipped silently.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RadZen.Common.TemplateService.HTML;
using RadZen.Common.TemplateService.Models;
using RadZen.Common.TemplateService.Processors.Renderer.Interfaces;

namespace RadZen.Common.TemplateService.Processors.Renderer
{
    public class RecurseEachProcessor : BaseProcessor
    {
        public override async Task<bool> Handles(HTMLElement element)
        {
            return element.Name.Equals("recurseEach", StringComparison.CurrentCultureIgnoreCase) || element.Name.Equals("recurse-each", StringComparison.CurrentCultureIgnoreCase);
        }

        public override async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            string contextName = element.Attribute("context")?.Value ?? "forEach";
            var subContext = pageContext.SubContext(contextName);
            dynamic json = subContext.Value;
            var contextElement = subContext.Element;

            var variable = contextElement.Attribute("var").Value.ToString();
            // Its own "in" overrides the context element's, so a nested level can walk a different
            // field of the current item.
            var name = element.Attribute("in")?.Value?.ToString() ?? contextElement.Attribute("in").Value.ToString();

            name = ConsolidateVariablesHelper.ConsolidateString(name, pageContext.Defines);
            try
            {
                // If the field is missing, the outer catch swallows the exception and nothing is
                // rendered.
                dynamic list = DottedFieldMapper.Get(name, json);

                // A null list renders nothing. Any non-null value that is not enumerable throws.
                if (!(list is IEnumerable) && list != null)
                {
                    throw new Exception($"Field {name} is not enumerable at {element.ToString()}");
                }

                if (list != null)
                {
                    foreach (var item in list as IEnumerable)
                    {
                        // The sub-context is set before rendering, so a nested recurse-each reads
                        // the current item as its context value.
                        pageContext.SetSubcontext(contextName, item, contextElement);
                        // The outer binding is saved so that each level sees its own item and gets
                        // the parent's binding back afterwards.
                        dynamic parentDefinition = pageContext.GetLocal(variable);
                        pageContext.DefineLocal(variable, item);

                        // A missing field inside one item abandons only that item, and the loop
                        // continues with the next.
                        try
                        {
                            await base.Process(context, pageContext, contextElement, targetParentElement);
                        }
                        catch (FieldNotFoundException)
                        {
                        }
                        
                        // These calls sit after the try, so they still run when a
                        // FieldNotFoundException is swallowed.
                        pageContext.ReleaseSubcontext(contextName);
                        pageContext.DefineLocal(variable, parentDefinition);
                    }
                }
            }
            catch (FieldNotFoundException)
            {
            }
        }
    }
}
