/*
 * Replaces a renderSection or render-section placeholder with copies of the content of every
 * section registered under its name attribute. Each copy is then run through the processor the
 * factory finds for it. With no matching section, the placeholder is simply removed.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using Soltelin.Common.Generate.Extensions;
using Soltelin.Common.Helpers;
using Soltelin.Common.Generate.HTML;
using System.Linq;

namespace Soltelin.Common.Generate.Processors.Consolidate
{
    public class ConsolidateSectionsProcessor : IProcessor
    {
        public async Task<Boolean> Handles(HTMLElement element)
        {
            return element.Name.Equals("renderSection", StringComparison.CurrentCultureIgnoreCase)
                || element.Name.Equals("render-section", StringComparison.CurrentCultureIgnoreCase);
        }

        public async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement = null)
        {
            var sectionName = element.Attribute("name").Value;
            var foundSections = pageContext.AllSections(sectionName);
            if(foundSections != null && foundSections.Any())
            {
                // Clones keep section order and content order, so two sections with two and one
                // elements give three copies in that order. Copies let the same section be
                // rendered at several placeholders.
                List<HTMLElement> newElements = new List<HTMLElement>();
                foreach(var section in foundSections)
                {
                    foreach(var container in section.Content)
                    {
                        HTMLElement cloned = new HTMLElement(container);
                        newElements.Add(cloned);
                    }
                }
                
                // A top-level placeholder sits in the page's Content list rather than under a
                // parent, so the copies are spliced into that list at its index.
                if(element.Parent == null)
                {
                    int index = pageContext.Content.IndexOf(element);
                    pageContext.Content.RemoveAt(index);
                    pageContext.Content.InsertRange(index, newElements);
                }
                else
                {
                    element.ReplaceWith(newElements);
                }
                // Processing happens after splicing, so each copy is already at its final place in
                // the tree.
                foreach(HTMLElement newElement in newElements)
                {
                    var newProc = await context.Factory.Find(newElement);
                    await newProc.Process(context, pageContext, newElement, targetParentElement);
                }
            }
            else
            {
                element.Remove();
            }
        }
    }
}
