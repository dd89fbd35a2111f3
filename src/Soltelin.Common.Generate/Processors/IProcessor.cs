/*
 * Contract for HTML element processors: Handles tests an element, and Process acts on it,
 * optionally under a target parent.
 */
using Soltelin.Common.Generate.HTML;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Processors
{
    public interface IProcessor
    {
        Task<bool> Handles(HTMLElement element);
        Task Process(ProcessorContext context, PageContext pageContext, HTMLElement element, HTMLElement targetParentElement = null);
    }
}
