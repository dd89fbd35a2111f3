// Stand-in for Soltelin.Patternfly (not served): page loading shared by the paginated data list and table.
using Microsoft.AspNetCore.Components;
using Soltelin.Patternfly.Models;

namespace Soltelin.Patternfly.Components.Pagination
{
    public abstract class PaginatedComponentBase<TItem, TKey> : PatternflyComponentBase
    {
        [Parameter] public Func<DataPageLoadArgs<TKey>, Task<DataPageLoadResult<TItem>>> OnLoadItems { get; set; }

        [Parameter] public int DefaultPageSize { get; set; } = 10;

        [Parameter] public RenderFragment ToolbarItems { get; set; }

        [Parameter] public RenderFragment NoItemsMessage { get; set; }

        protected IEnumerable<TItem> Items { get; private set; } = Enumerable.Empty<TItem>();

        protected int Page { get; private set; }

        protected int PageSize { get; private set; }

        protected int TotalRecords { get; private set; }

        private bool loaded;

        protected override async Task OnParametersSetAsync()
        {
            if (!loaded)
            {
                loaded = true;
                PageSize = DefaultPageSize > 0 ? DefaultPageSize : 10;
                await LoadAsync(0);
            }
        }

        /// <summary>Reloads the current page (the last one if the list shrank).</summary>
        public async Task Refresh()
        {
            await LoadAsync(Page);
            await InvokeAsync(StateHasChanged);
        }

        protected async Task LoadAsync(int page)
        {
            if (OnLoadItems == null)
            {
                return;
            }

            var result = await OnLoadItems(new DataPageLoadArgs<TKey> { Page = page, PageSize = PageSize });
            Items = result?.Items ?? Enumerable.Empty<TItem>();
            TotalRecords = result?.TotalRecords ?? 0;
            Page = page;

            int lastPage = TotalRecords == 0 ? 0 : (TotalRecords - 1) / PageSize;
            if (page > lastPage)
            {
                await LoadAsync(lastPage);
            }
        }
    }
}
