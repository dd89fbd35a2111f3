/*
 * Declares sending a text to one recipient with optional named settings, returning a boolean.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soltelin.Common.Services
{
    public interface ISmallMessageService
    {
        Task<bool> Send(string to, string text, IDictionary<string, object> options = null);
    }
}
