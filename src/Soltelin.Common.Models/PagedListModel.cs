/*
 * Contract for a page of items with a settable page number and size and a read-only total.
 */
using System.Collections.Generic;

namespace Soltelin.Common.Models
{
    public interface IPagedListModel<T>
    {
        int Page { get; set; }
        int PageSize { get; set; }
        int Total { get; }

        ICollection<T> Items { get; set; }
    }
}
