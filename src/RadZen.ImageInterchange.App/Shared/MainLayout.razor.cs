/*
 * Renders the application shell: a Patternfly page whose logo, menu toggle, user tools, content
 * sections and sidebar are supplied as render fragments, followed by a toaster and an
 * EventConsoleLogger outside the page. Sign-in state drives what appears: AuthorizeView blocks
 * switch between an account link with a log-out form and a log-in link, and they gate the Users
 * and Logs sidebar links behind named policies. OnInitializedAsync loads the signed-in user's
 * record into currentUser, which the account link reads for its label. Until that load finishes,
 * the label renders empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Soltelin.Patternfly.Components.Button;
using Soltelin.Patternfly.Components.Layout;
using Soltelin.Patternfly.Components.Navigation;
using Soltelin.Patternfly.Components.Page;
using Soltelin.Patternfly.Components.Toaster;
using Soltelin.Patternfly.Components.Utilities;
using RadZen.Common.Models;
using System;
using System.Threading.Tasks;

namespace RadZen.ImageInterchange.App.Shared
{
    public class MainLayout : LayoutComponentBase
    {
        /// <summary>
        /// Used only to open a short-lived scope in OnInitializedAsync from which UserManager is
        /// resolved.
        /// </summary>
        [Inject]
        IServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// ProductName from these options supplies both the logo's title and its alt text, and it
        /// is read again on every render.
        /// </summary>
        [Inject]
        IOptions<ProductInfoModel> ProductInfo { get; set; }

        [Inject]
        AuthenticationStateProvider AuthStateProvider { get; set; }

        /// <summary>
        /// Stays null until OnInitializedAsync finishes, and it also stays null when the visitor is
        /// not signed in or no stored user matches the principal. Readers must therefore tolerate
        /// null.
        /// </summary>
        private IdentityUser currentUser;

        [CascadingParameter]
        private Task<AuthenticationState> authStateTask { get; set; }

        /// <summary>
        /// Each literal sequence number marks its call site for render-tree diffing. The numbers
        /// must stay fixed constants that are distinct within a builder and increase in source
        /// order, so new calls need fresh numbers rather than renumbered old ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PatternflyPage>(0);

            builder.AddAttribute(1, "Logo", (RenderFragment)(logo =>
            {
                logo.OpenElement(3, "img");
                logo.AddAttribute(4, "src", "/images/logo.png");
                logo.AddAttribute(5, "title", ProductInfo.Value.ProductName);
                logo.AddAttribute(6, "alt", ProductInfo.Value.ProductName);
                logo.AddAttribute(7, "class", "pf-c-brand pf-u-p-sm");
                logo.CloseElement();
            }));

            builder.AddAttribute(9, "Toggle", (RenderFragment)(toggle =>
            {
                // The inline SVG is inserted as raw markup without escaping, so the string must
                // stay well-formed HTML.
                toggle.AddMarkupContent(11, "<svg style=\"vertical-align:-0.125em\" fill=\"currentColor\" height=\"1em\" width=\"1em\" viewBox=\"0 0 448 512\" aria-hidden=\"true\" role=\"img\"><path d=\"M16 132h416c8.837 0 16-7.163 16-16V76c0-8.837-7.163-16-16-16H16C7.163 60 0 67.163 0 76v40c0 8.837 7.163 16 16 16zm0 160h416c8.837 0 16-7.163 16-16v-40c0-8.837-7.163-16-16-16H16c-8.837 0-16 7.163-16 16v40c0 8.837 7.163 16 16 16zm0 160h416c8.837 0 16-7.163 16-16v-40c0-8.837-7.163-16-16-16H16c-8.837 0-16 7.163-16 16v40c0 8.837 7.163 16 16 16z\"></path></svg>");
            }));

            builder.AddAttribute(12, "Tools", (RenderFragment)(tools =>
            {
                tools.OpenComponent<PatternflyFlex>(14);
                tools.AddAttribute(15, "ChildContent", (RenderFragment)(flex =>
                {
                    // With no Policy or Roles set, this AuthorizeView shows Authorized content to
                    // any authenticated user and NotAuthorized content to everyone else.
                    flex.OpenComponent<AuthorizeView>(17);
                    flex.AddAttribute(18, "Authorized", (RenderFragment<AuthenticationState>)(context => authorized =>
                    {
                        authorized.OpenComponent<PatternflyFlexItem>(20);
                        authorized.AddAttribute(21, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenElement(23, "a");
                            item.AddAttribute(24, "href", "/Identity/Manage");
                            item.OpenComponent<Icon>(25);
                            item.AddAttribute(26, "Name", "user-circle");
                            item.AddAttribute(27, "Weight", Icon.WeightEnum.Regular);
                            item.CloseComponent();
                            item.AddContent(28, " ");
                            item.OpenElement(29, "span");
                            // Patternfly display utilities hide the user name on small screens and
                            // show it inline from the medium breakpoint upward, so only the icon
                            // remains on narrow layouts.
                            item.AddAttribute(30, "class", "pf-u-display-none pf-u-display-inline-on-md");
                            item.AddContent(31, currentUser?.UserName ?? currentUser?.Email);
                            item.CloseElement();
                            item.CloseElement();
                        }));
                        authorized.CloseComponent();

                        authorized.OpenComponent<PatternflyFlexItem>(34);
                        authorized.AddAttribute(35, "ChildContent", (RenderFragment)(item =>
                        {
                            // Log-out is a plain HTML form posting to the Identity endpoint, so it
                            // causes a full page request rather than a component event handler.
                            item.OpenElement(37, "form");
                            item.AddAttribute(38, "method", "post");
                            item.AddAttribute(39, "action", "/Identity/Account/LogOut");
                            item.OpenComponent<PatternflyButton>(41);
                            item.AddAttribute(42, "Color", ButtonColor.Control);
                            item.AddAttribute(43, "Class", "pf-m-small");
                            item.AddAttribute(44, "Type", "submit");
                            item.AddAttribute(45, "ChildContent", (RenderFragment)(button => button.AddContent(46, "Log out")));
                            item.CloseComponent();
                            item.CloseElement();
                        }));
                        authorized.CloseComponent();
                    }));
                    flex.AddAttribute(50, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => notAuthorized =>
                    {
                        notAuthorized.OpenComponent<PatternflyFlexItem>(52);
                        notAuthorized.AddAttribute(53, "ChildContent", (RenderFragment)(item =>
                        {
                            // The link is raw markup with static text, so no escaping is involved.
                            item.AddMarkupContent(55, "<a href=\"/Identity/Account/Login\">Log in</a>");
                        }));
                        notAuthorized.CloseComponent();
                    }));
                    flex.CloseComponent();
                }));
                tools.CloseComponent();
            }));

            builder.AddAttribute(59, "Sections", (RenderFragment)(sections =>
            {
                sections.OpenComponent<PatternflyPageSection>(61);
                // This section is marked Fill so it takes the remaining page height, which keeps
                // the footer section below it at the bottom.
                sections.AddAttribute(62, "Fill", true);
                sections.AddAttribute(63, "Color", SectionColor.Light);
                // Body is the routed page's content supplied to this layout, and this is the only
                // place it is rendered.
                sections.AddAttribute(64, "ChildContent", (RenderFragment)(section => section.AddContent(66, Body)));
                sections.CloseComponent();

                sections.OpenComponent<PatternflyPageSection>(69);
                sections.AddAttribute(70, "Color", SectionColor.Light);
                sections.AddAttribute(71, "ChildContent", (RenderFragment)(section =>
                {
                    // The text goes through AddMarkupContent because "&copy;" is an HTML entity;
                    // AddContent would escape the ampersand and show the entity text literally.
                    section.AddMarkupContent(72, "&copy; 2018-2022 ");
                    section.AddMarkupContent(73, "<a href=\"https://www.vendor.example/\">Example Vendor Pty. Ltd.</a>");
                }));
                sections.CloseComponent();
            }));

            builder.AddAttribute(75, "Sidebar", (RenderFragment)(sidebar =>
            {
                sidebar.OpenComponent<PatternflyNavigation>(77);
                sidebar.AddAttribute(78, "ChildContent", (RenderFragment)(navigation =>
                {
                    navigation.OpenComponent<PatternflyNavigationGroup>(80);
                    navigation.AddAttribute(81, "ChildContent", (RenderFragment)(group =>
                    {
                        group.OpenComponent<AuthorizeView>(83);
                        group.AddAttribute(84, "Authorized", (RenderFragment<AuthenticationState>)(context => authorized =>
                        {
                            authorized.OpenComponent<PatternflyNavigationLink>(86);
                            // An empty Href with NavLinkMatch.All marks this link active only on
                            // the exact root URL, not on every page beneath it.
                            authorized.AddAttribute(87, "Match", NavLinkMatch.All);
                            authorized.AddAttribute(88, "Href", "");
                            authorized.AddAttribute(89, "Icon", "home");
                            authorized.AddAttribute(90, "ChildContent", (RenderFragment)(link => link.AddContent(91, "Console")));
                            authorized.CloseComponent();
                        }));
                        group.CloseComponent();

                        group.OpenComponent<AuthorizeView>(94);
                        // The Users link renders only when the "UserManagement" policy passes for
                        // the current user.
                        group.AddAttribute(95, "Policy", "UserManagement");
                        group.AddAttribute(96, "Authorized", (RenderFragment<AuthenticationState>)(context => authorized =>
                        {
                            authorized.OpenComponent<PatternflyNavigationLink>(98);
                            authorized.AddAttribute(99, "Href", "users");
                            authorized.AddAttribute(100, "Icon", "users");
                            authorized.AddAttribute(101, "ChildContent", (RenderFragment)(link => link.AddContent(102, "Users")));
                            authorized.CloseComponent();
                        }));
                        group.CloseComponent();

                        group.OpenComponent<AuthorizeView>(105);
                        // Operators see the Logs link as well as Administrators, because
                        // LogFileAccessPolicy accepts either role.
                        group.AddAttribute(106, "Policy", "LogFileAccessPolicy");
                        group.AddAttribute(107, "Authorized", (RenderFragment<AuthenticationState>)(context => authorized =>
                        {
                            authorized.OpenComponent<PatternflyNavigationLink>(109);
                            authorized.AddAttribute(110, "Href", "viewlogs");
                            authorized.AddAttribute(111, "Icon", "file-alt");
                            authorized.AddAttribute(112, "ChildContent", (RenderFragment)(link => link.AddContent(113, "Logs")));
                            authorized.CloseComponent();
                        }));
                        group.CloseComponent();

                        // This expandable group sits outside any AuthorizeView, so the
                        // documentation links appear to everyone, including signed-out visitors.
                        group.OpenComponent<PatternflyNavigationExpandable>(116);
                        group.AddAttribute(117, "Text", "Documentation");
                        group.AddAttribute(118, "Icon", "book");
                        group.AddAttribute(119, "ChildContent", (RenderFragment)(documentation =>
                        {
                            documentation.OpenComponent<PatternflyNavigationLink>(121);
                            // The relative Href contains spaces and points at a static file under
                            // docs, so renaming the PDF requires changing this string too.
                            documentation.AddAttribute(122, "Href", "docs/RadZen Image Interchange User Manual.pdf");
                            documentation.AddAttribute(123, "Icon", "file-pdf");
                            documentation.AddAttribute(124, "ChildContent", (RenderFragment)(link => link.AddContent(125, "User Manual")));
                            documentation.CloseComponent();

                            documentation.OpenComponent<PatternflyNavigationLink>(127);
                            documentation.AddAttribute(128, "Href", "docs/RadZen Image Interchange DICOM Conformance Statement.pdf");
                            documentation.AddAttribute(129, "Icon", "file-pdf");
                            documentation.AddAttribute(130, "ChildContent", (RenderFragment)(link => link.AddContent(131, "DICOM Conformance Statement")));
                            documentation.CloseComponent();
                        }));
                        group.CloseComponent();
                    }));
                    navigation.CloseComponent();
                }));
                sidebar.CloseComponent();
            }));

            builder.CloseComponent();

            // The toaster and the logger are opened after the page component closes, so they
            // render as siblings of the page rather than inside any of its slots.
            builder.OpenComponent<PatternflyToaster>(137);
            builder.CloseComponent();

            builder.OpenComponent<EventConsoleLogger>(139);
            builder.CloseComponent();
        }

        /// <summary>
        /// Blazor renders once when this method first awaits and again when it completes, so the
        /// account label starts empty and fills in after the user lookup.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            AuthenticationState authState = await AuthStateProvider.GetAuthenticationStateAsync();

            // Services resolved from this scope are disposed when the using block ends.
            // UserManager must not be kept beyond it; only the returned user object is stored.
            using (var scope = ServiceProvider.CreateScope())
            {
                IServiceProvider services = scope.ServiceProvider;
                UserManager<IdentityUser> userManager = services.GetRequiredService<UserManager<IdentityUser>>();

                // An Identity that is null yields null here, which is not true, so the lookup is
                // skipped and currentUser stays null.
                if (authState.User.Identity?.IsAuthenticated == true)
                {
                    // GetUserAsync reads the user id claim from the principal and finds the stored
                    // user by that id. It returns null when no record matches.
                    currentUser = await userManager.GetUserAsync(authState.User);
                }
            }

            // The base call runs after currentUser is set, so any base initialization sees the
            // loaded user.
            await base.OnInitializedAsync();
        }
    }
}
