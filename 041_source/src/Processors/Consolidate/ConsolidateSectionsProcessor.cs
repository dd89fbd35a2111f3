/*
 * Replaces a renderSection or render-section element with copies of the content of every section
 * registered under its name attribute. Each copy is then run through the processor the factory
 * finds for it, and when there are no matching sections the element is simply removed.
 */
using RadZen.Common.TemplateService.HTML;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors.Consolidate
{
    public class ConsolidateSectionsProcessor : IProcessor
    {
        public async Task<bool> Handles(HTMLElement element)
        {
            return element.Name.Equals("renderSection", StringComparison.CurrentCultureIgnoreCase)
                || element.Name.Equals("render-section", StringComparison.CurrentCultureIgnoreCase);
        }

        public async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement)
        {
            var sectionName = element.Attribute("name").Value;
            var sections = pageContext.AllSections(sectionName);

            if(sections != null && sections.Any())
            {
                List<HTMLElement> newElements = new List<HTMLElement>();

                foreach(var section in sections)
                {
                    foreach (var child in section.Content)
                    {
                        var newElement = new HTMLElement(child);
                        newElements.Add(newElement);
                    }
                }

                // An element without a parent sits at the top level of the page content, so the
                // copies are spliced into that list at its index instead.
                if(element.Parent == null)
                {
                    var index = pageContext.Content.IndexOf(element);
                    pageContext.Content.RemoveAt(index);
                    pageContext.Content.InsertRange(index, newElements);
                }
                else
                {
                    element.ReplaceWith(newElements);
                }

                // Copies are dispatched only after the splice, so each one is already placed in
                // the tree when its processor runs.
                foreach(var newElement in newElements)
                {
                    var processor = await context.Factory.Find(newElement);
                    await processor.Process(context, pageContext, newElement, targetParentElement);
                }
            }
            else
            {
                element.Remove();
            }
        }
    }
}
