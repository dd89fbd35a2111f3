/*
 * Runs the default processing step for an HTML element by walking its direct child nodes in order.
 * Each child element is handed to the processor that `context.Factory` finds for it. Each text or
 * CDATA child is appended to `targetParentElement` through the page context. Subclasses are
 * expected to override `Handles` and may call this `Process` to recurse into children.
 */
using Soltelin.Common.Generate.HTML;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors
{
    public abstract class BaseProcessor : IProcessor
    {
        /// <summary>
        /// The base version always throws, so every concrete processor has to override it before
        /// the factory can select it.
        /// </summary>
        public virtual async Task<bool> Handles(HTMLElement element)
        {
            throw new Exception("Base Processor can not be used directly, are you overriding 'Handles'?");
        }

        public virtual async Task Process(ProcessorContext context, PageContext pageContext, Common.Generate.HTML.HTMLElement element, HTMLElement targetParentElement = null)
        {

            // `ToList` materialises the child sequence before the loop starts. Every child
            // receives the same `targetParentElement`, so output from nested processors lands
            // under one target.
            foreach (var childNode in element.Containers().ToList())
            {
                if(childNode is HTML.HTMLElement)
                {
                    HTML.HTMLElement childElement = childNode as HTML.HTMLElement;
                    try
                    {
                        IProcessor processor = await context.Factory.Find(childElement);
                        await processor.Process(context, pageContext, childElement, targetParentElement);
                    }
                    catch(Exception ex)
                    {
                        // `FieldNotFoundException` propagates unwrapped so callers can still catch
                        // it by type. Any other failure is wrapped with the failing element's
                        // text.
                        if (ex is FieldNotFoundException)
                        {
                            throw ex;
                        }
                        throw new Exception($"Error processing html element {childElement.ToString()} with {ex.Message}", ex);
                    }
                }
                // When `targetParentElement` is null, text and CDATA children are dropped, and
                // only child elements are processed.
                if(childNode is HTML.HTMLText && targetParentElement != null)
                {
                    HTML.HTMLText childText = childNode as HTML.HTMLText;
                    try
                    {
                        pageContext.Append(childText, targetParentElement);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"Error processing html element {childText.ToString()} with {ex.Message}", ex);
                    }
                }
                if (childNode is HTML.HTMLCData && targetParentElement != null)
                {
                    HTML.HTMLCData childText = childNode as HTML.HTMLCData;
                    try
                    {
                        pageContext.Append(childText, targetParentElement);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"Error processing html element {childText.ToString()} with {ex.Message}", ex);
                    }
                }
            }
        }
    }
}
