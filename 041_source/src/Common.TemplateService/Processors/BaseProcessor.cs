/*
 * Gives processors a default way to walk an element's direct children: each child element is
 * handed to the processor that the context's factory finds for it, while text and CDATA children
 * are appended under the target parent through the page context. Failures are wrapped in an
 * exception that names the offending node, except FieldNotFoundException, which passes through
 * unchanged.
 */
using RadZen.Common.TemplateService.HTML;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RadZen.Common.TemplateService.Processors
{
  public abstract class BaseProcessor : IProcessor
  {
    /// <summary>
    /// Subclasses must override this, because the base version always throws.
    /// </summary>
    public virtual async Task<bool> Handles(HTMLElement element)
    {
      throw new Exception("Base Processor can not be used directly, are you overriding 'Handles'?");
    }

    public virtual async Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement = null)
    {
      // Iterates over a ToList snapshot of the children rather than the live sequence.
      foreach (var childNode in element.Containers().ToList())
      {
        if (childNode is HTMLElement)
        {
          HTMLElement childElement = childNode as HTMLElement;
          try
          {
            var childProcessor = await context.Factory.Find(childElement);
            await childProcessor.Process(context, pageContext, childElement, targetParentElement);
          }
          catch (Exception e)
          {
            if(e is FieldNotFoundException)
            {
              // Rethrown as it is, so callers can still catch a missing field by its own type.
              throw;
            }
            throw new Exception($"Error processing html element {childElement} with {e.Message}", e);
          }
        }

        // With no target parent, text and CDATA children are dropped instead of appended.
        if (childNode is HTMLText && targetParentElement != null)
        {
          HTMLText childText = childNode as HTMLText;
          try
          {
            pageContext.Append(childText, targetParentElement);
          }
          catch (Exception e)
          {
            throw new Exception($"Error processing html element {childText} with {e.Message}", e);
          }
        }

        if (childNode is HTMLCData && targetParentElement != null)
        {
          HTMLCData childText = childNode as HTMLCData;
          try
          {
            pageContext.Append(childText, targetParentElement);
          }
          catch (Exception e)
          {
            throw new Exception($"Error processing html element {childText} with {e.Message}", e);
          }
        }
      }
    }

  }

}
