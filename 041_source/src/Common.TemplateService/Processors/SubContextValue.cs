/*
 * Pairs a sub-context object with the element it was set for.
 */
using RadZen.Common.TemplateService.HTML;

namespace RadZen.Common.TemplateService.Processors
{
    public class SubContextValue
    {
    public object Value { get; set; }
    public HTMLElement Element { get; set; }
  }
}
