/*
 * Builds the home page in code rather than markup. It shows a heading made from the configured
 * product name, then a row of three growable columns holding the server, queue, email-notifier,
 * storage and license status panels. BuildRenderTree stacks these two parts, and AddColumn and
 * AddStackItem wrap any content in Patternfly layout components. Each helper uses a short run of
 * sequence numbers starting at the base it is given, which is why callers space siblings ten
 * apart.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Options;
using Soltelin.Patternfly.Components.Layout;
using Soltelin.Patternfly.Components.Utilities;
using RadZen.Common.DicomServer.UI.Components.ServerStatus;
using RadZen.Common.EmailNotifier.UI.Components.EmailNotifierStatus;
using RadZen.Common.LicenseChecker.UI.Components.LicenseStatus;
using RadZen.Common.Models;
using RadZen.Common.Storage.UI.Components.HousekeeperStorageStatus;
using RadZen.ImageInterchange.App.Components.QueueStatus;

namespace RadZen.ImageInterchange.App.Pages;

[Authorize]
[Route("/")]
public class Index : ComponentBase
{
    /// <summary>
    /// Read each time the title renders, so a product name of "Foo" yields the heading "Foo
    /// Console".
    /// </summary>
    [Inject]
    private IOptions<ProductInfoModel> ProductInfo { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PatternflyStack>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(stack =>
        {
            // Bases 0 and 10 keep the two stack items' sequence numbers apart, since AddStackItem
            // uses its base and base + 1.
            AddStackItem(stack, 0, RenderTitle);
            AddStackItem(stack, 10, RenderStatusPanels);
        }));
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PatternflyH1>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(heading =>
        {
            heading.AddContent(0, ProductInfo.Value.ProductName);
            heading.AddContent(1, " Console");
        }));
        builder.CloseComponent();
    }

    private void RenderStatusPanels(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PatternflyFlex>(0);
        // The modifier class turns off Patternfly's per-item spacing, and the inline gap puts back
        // one even medium gap between the columns.
        builder.AddAttribute(1, "Class", "pf-m-space-items-none");
        builder.AddAttribute(2, "style", "gap:var(--pf-l-flex--spacer--md);");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(flex =>
        {
            // The flex-1, flex-2, flex-1 classes give the middle column about twice the width
            // share of each outer column.
            AddColumn(flex, 0, "pf-m-flex-1", column =>
            {
                AddStackItem(column, 0, item =>
                {
                    item.OpenComponent<ServerStatus>(0);
                    // Interval units differ between panels: seconds here, but minutes for the
                    // storage and license panels.
                    item.AddAttribute(1, "RefreshIntervalSeconds", 70);
                    item.CloseComponent();
                });
            });

            AddColumn(flex, 10, "pf-m-flex-2", column =>
            {
                AddStackItem(column, 0, item =>
                {
                    item.OpenComponent<QueueStatus>(0);
                    item.CloseComponent();
                });

                AddStackItem(column, 10, item =>
                {
                    item.OpenComponent<EmailNotifierStatus>(0);
                    item.CloseComponent();
                });
            });

            AddColumn(flex, 20, "pf-m-flex-1", column =>
            {
                AddStackItem(column, 0, item =>
                {
                    item.OpenComponent<HousekeeperStorageStatus>(0);
                    item.AddAttribute(1, "RefreshIntervalMinutes", 5);
                    item.CloseComponent();
                });

                AddStackItem(column, 10, item =>
                {
                    item.OpenComponent<LicenseStatus>(0);
                    item.AddAttribute(1, "RefreshIntervalMinutes", 60);
                    item.CloseComponent();
                });
            });
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence through sequence + 4 on the outer builder, so sibling columns need bases at
    /// least five apart. The content goes inside a nested stack, so it can hold several stack items
    /// placed one under another.
    /// </summary>
    private static void AddColumn(RenderTreeBuilder builder, int sequence, string cssClass, RenderFragment content)
    {
        builder.OpenComponent<PatternflyFlexItem>(sequence);
        builder.AddAttribute(sequence + 1, "Class", cssClass);
        builder.AddAttribute(sequence + 2, "Grow", true);
        // Keeps a growing column from shrinking below 200 pixels when the row is narrow.
        builder.AddAttribute(sequence + 3, "style", "min-width:200px;");
        builder.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(column =>
        {
            column.OpenComponent<PatternflyStack>(0);
            column.AddAttribute(1, "ChildContent", content);
            column.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private static void AddStackItem(RenderTreeBuilder builder, int sequence, RenderFragment content)
    {
        builder.OpenComponent<PatternflyStackItem>(sequence);
        builder.AddAttribute(sequence + 1, "ChildContent", content);
        builder.CloseComponent();
    }
}
