/*
 * Renders a Blazor user administration page and carries out the account changes requested through
 * it. The render tree builds a stack with a heading, a paginated user list and a Back button. It
 * also builds the create, delete and change-email modals, whose component references are captured
 * into fields. The list pulls each page through LoadItems, which also records the signed-in user
 * and caches role names for the row template. Create, delete and change-email messages from the
 * event bus reach the handlers subscribed in OnInitializedAsync. Each handler calls UserManager,
 * logs, publishes a toast and, on success, refreshes the list so LoadItems runs again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Soltelin.Patternfly.Components.Button;
using Soltelin.Patternfly.Components.DataList;
using Soltelin.Patternfly.Components.Dropdown;
using Soltelin.Patternfly.Components.Label;
using Soltelin.Patternfly.Components.Layout;
using Soltelin.Patternfly.Components.Page;
using Soltelin.Patternfly.Components.Utilities;
using Soltelin.Patternfly.Models;
using RadZen.Common.UI.Components;
using RadZen.Identity.Core.Messages;
using RadZen.Identity.Core.Options;
using RadZen.Identity.Core.Services;
using RadZen.Identity.UI.Components.UserManagement.Modals;

namespace RadZen.Identity.UI.Components.UserManagement
{
    /// <summary>
    /// Subscribe and EventBus come from RadzenComponentBase; they are used below to receive
    /// commands and to publish toasts and the confirmation message.
    /// </summary>
    public class UserManagerComponent : RadzenComponentBase
    {
        /// <summary>
        /// Filled by the reference capture in BuildUserList once the list has rendered, and null
        /// before that; the handlers call Refresh on it.
        /// </summary>
        private Soltelin.Patternfly.Components.DataList.PatternflyPaginatedDataList<IdentityUser, string> dataList;
        /// <summary>
        /// Captured in BuildModals; the toolbar and row-menu click callbacks call into these, so
        /// they rely on the modals having rendered.
        /// </summary>
        private ConfirmUserDeleteModal confirmDeleteModal;
        private CreateUserModal createUserModal;
        private ChangeEmailModal changeEmailModal;

        /// <summary>
        /// Reassigned on every LoadItems call from the authentication state; it is null before the
        /// first load or when no stored user matches the principal.
        /// </summary>
        private IdentityUser currentUser;

        [Inject]
        protected UserManager<IdentityUser> UserManager { get; set; }

        [Inject]
        protected RoleManager<IdentityRole> RoleManager { get; set; }

        [Inject]
        protected ILogger<UserManagerComponent> Logger { get; set; }

        [Inject]
        protected NavigationManager NavigationManager { get; set; }

        [Inject]
        protected AuthenticationStateProvider AuthStateProvider { get; set; }

        [Inject]
        protected Microsoft.Extensions.Options.IOptions<RadzenIdentityOptions> IdentityOptions { get; set; }

        [Inject]
        protected EmailEventHandler<string> EmailEventHandler { get; set; }

        /// <summary>
        /// Registers the three message handlers through the base class, so the matching messages on
        /// the event bus are routed to this component.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Event handlers
            Subscribe<CreateUserMessage>(HandleCreateUserMessage);
            Subscribe<DeleteUserMessage>(HandleDeleteUserMessage);
            Subscribe<ChangeEmailMessage>(HandleChangeEmailMessage);


            await base.OnInitializedAsync();
        }

        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
        }

        /// <summary>
        /// Caches role names by user Id across page loads. An entry is added the first time a user
        /// appears in a page and is then reused, so LoadItems does not re-read roles changed after
        /// that. BuildUserRow indexes it directly, so every rendered user must already have passed
        /// through LoadItems.
        /// </summary>
        private readonly Dictionary<string, IEnumerable<string>> roleLookup = new();

        /// <summary>
        /// Serves the data list's page requests. It reads the signed-in user, takes one page of
        /// users, fills the role cache for that page and reports the total user count.
        /// </summary>
        public async Task<Soltelin.Patternfly.Models.DataPageLoadResult<IdentityUser>> LoadItems(DataPageLoadArgs<string> args)
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            currentUser = await UserManager.GetUserAsync(authState?.User);

            // Page is used as zero-based: with Page 2 and PageSize 10 it skips 20 users and
            // returns the 21st to 30th. The sort key falls back to Email and then Id when the
            // earlier fields are null.
            var users = UserManager.Users.OrderBy(r => r.UserName ?? r.Email ?? r.Id).Skip(args.Page * args.PageSize).Take(args.PageSize).ToList();
            foreach (var user in users)
            {
                // Roles are fetched one user at a time, and only for Ids not yet cached.
                if (!roleLookup.ContainsKey(user.Id))             
                {
                    var roles = await UserManager.GetRolesAsync(user);
                    roleLookup.Add(user.Id, roles);
                }
            }
            // TotalRecords counts all users in a separate query, independent of the page just
            // taken.
            return new Soltelin.Patternfly.Models.DataPageLoadResult<IdentityUser>
            {
                Page = args.Page,
                PageSize = args.PageSize,
                Items = users,
                TotalRecords = UserManager.Users.Count(),
            };
        }

        /// <summary>
        /// An empty relative URI resolves against NavigationManager.BaseUri, and forceLoad false
        /// keeps this a client-side navigation.
        /// </summary>
        void NavigateBack()
        {
            NavigationManager.NavigateTo("", replace: false, forceLoad: false);
        }

        /// <summary>
        /// Compares Ids only. While currentUser is null, a user with a non-null Id never matches,
        /// so Delete stays enabled on every row until LoadItems has run.
        /// </summary>
        bool IsCurrentUser(IdentityUser user)
        {
            return currentUser?.Id == user?.Id;
        }

        /// <summary>
        /// Creates the account in three steps: the bare user with a new GUID Id, then its password,
        /// then its roles. A failure in the first step stops everything with a danger toast.
        /// Failures in the later steps leave the user in place and are reported as warnings.
        /// </summary>
        async Task HandleCreateUserMessage(Soltelin.EventBus.EventContext context, CreateUserMessage message)
        {
            var user = new IdentityUser
            {
                Id = Guid.NewGuid().ToString(),
                UserName = message.Model.UserName,
                Email = message.Model.Email,
            };

            var result = await UserManager.CreateAsync(user);

            // Set by either follow-up step, so the success toast is published only when both the
            // password and the roles were applied.
            var hasErrors = false;

            if (result.Succeeded)
            {

                Logger.LogInformation($"User [{user.UserName}] created.");

                // Reloads the stored user by the generated Id; the password and role steps below
                // operate on this instance.
                user = await UserManager.FindByIdAsync(user.Id);

                var addPasswordResult = await UserManager.AddPasswordAsync(user, message.Model.Password);
                if (!addPasswordResult.Succeeded)
                {
                    hasErrors = true;
                    var errors = string.Join('\n', addPasswordResult.Errors.Select(r => r.Description));
                    Logger.LogError($"Unable to add password to user [{user.UserName}]. {errors}");
                    await EventBus.PublishAsync(new Soltelin.Patternfly.Messages.ToastMessage("User was created, however the password could not be set.", Soltelin.Patternfly.Components.Alert.AlertColor.Warning, errors));
                }

                // Add roles
                var addRolesResult = await UserManager.AddToRolesAsync(user, message.Roles);
                // The role step still runs after a password failure, so one creation can produce
                // both warning toasts.
                if (!addRolesResult.Succeeded)
                {
                    hasErrors = true;
                    var errors = string.Join('\n', addRolesResult.Errors.Select(r => r.Description));
                    Logger.LogWarning($"User [{user.UserName}] could not be added to selected roles.");
                    await EventBus.PublishAsync(new Soltelin.Patternfly.Messages.ToastMessage("User created successfully but could not be added to the selected roles.", Soltelin.Patternfly.Components.Alert.AlertColor.Warning, errors));
                }

                if (!hasErrors)
                {
                    await EventBus.PublishAsync(new Soltelin.Patternfly.Messages.ToastMessage("User created successfully.", Soltelin.Patternfly.Components.Alert.AlertColor.Success));
                }

                // The list is refreshed even after a partial failure, because the user now exists.
                // InvokeAsync runs Refresh on the component's dispatcher, whatever thread the
                // event bus calls this handler on.
                await InvokeAsync(() => dataList.Refresh());

            }
            else
            {
                var errors = string.Join('\n', result.Errors.Select(r => r.Description));
                Logger.LogError($"Unable to create user. {errors}");
                await EventBus.PublishAsync(new Soltelin.Patternfly.Messages.ToastMessage("User could not be created.", Soltelin.Patternfly.Components.Alert.AlertColor.Danger, errors));
            }
        }

        

        /// <summary>
        /// Deletes the user carried in the message; only a success refreshes the list, and the
        /// user's entry in roleLookup is left in place.
        /// </summary>
        async Task HandleDeleteUserMessage(Soltelin.EventBus.EventContext context, DeleteUserMessage message)
        {
            var result = await UserManager.DeleteAsync(message.UserToDelete);

            if (result.Succeeded)
            {
                Logger.LogInformation($"User [{message.UserToDelete.UserName}] deleted.");
                await EventBus.PublishAsync(new Soltelin.Patternfly.Messages.ToastMessage("User deleted successfully.", Soltelin.Patternfly.Components.Alert.AlertColor.Success));
                await InvokeAsync(() => dataList.Refresh());

            }
            else
            {
                var errors = string.Join('\n', result.Errors.Select(r => r.Description));
                Logger.LogError($"Unable to delete user. {errors}");
                await EventBus.PublishAsync(new Soltelin.Patternfly.Messages.ToastMessage("User could not be deleted.", Soltelin.Patternfly.Components.Alert.AlertColor.Danger, errors));
            }
        }

        

        /// <summary>
        /// Changes a user's email, and the username too when it mirrored the old email. It then
        /// publishes a confirmation message with a change-email link. Nothing happens when the new
        /// address equals the stored one.
        /// </summary>
        async Task HandleChangeEmailMessage(Soltelin.EventBus.EventContext context, ChangeEmailMessage message)
        {
            // The stored record is re-read, so the comparisons below use persisted values rather
            // than those carried on message.User.
            var user = await UserManager.FindByIdAsync(message.User.Id);
            // Get the current email
            var email = await UserManager.GetEmailAsync(user);

            // Only perform update if email has changed.
            if (message.NewEmail != email)
            {
                // Check if username matches email before the change, and if so update it to be the email.
                if (await UserManager.GetUserNameAsync(user) == email)
                {
                    // The username is changed on message.User, not on the reloaded user. If this
                    // fails, the handler returns before SetEmailAsync is called.
                    var setUsernameResult = await UserManager.SetUserNameAsync(message.User, message.NewEmail);
                    if (!setUsernameResult.Succeeded)
                    {
                        var errors = string.Join('\n', setUsernameResult.Errors.Select(r => r.Description));
                        Logger.LogError($"Unable to update user. {errors}");
                        await EventBus.PublishAsync(new Soltelin.Patternfly.Messages.ToastMessage("User email address could not be updated.", Soltelin.Patternfly.Components.Alert.AlertColor.Danger, errors));
                        return;
                    }

                    // In this case we must update the userContext too before updating the email.
                    message.User.UserName = message.NewEmail;
                }


                // SetEmailAsync is applied to message.User, which now carries the new username
                // when the branch above ran.
                var result = await UserManager.SetEmailAsync(message.User, message.NewEmail);
                if (result.Succeeded)
                {
                    Logger.LogInformation($"User [{message.User.UserName}] email address updated.");
                    await EventBus.PublishAsync(new Soltelin.Patternfly.Messages.ToastMessage("User updated successfully.", Soltelin.Patternfly.Components.Alert.AlertColor.Success));
                    await InvokeAsync(() => dataList.Refresh());

                    // Send Confirmation email.
                    //  - Note, no reply or other options surfaced to the UI to deal with errors in this process.
                    var userId = await UserManager.GetUserIdAsync(user);
                    // make change email token
                    var changeEmailCode = await UserManager.GenerateChangeEmailTokenAsync(user, message.NewEmail);
                    // encode the code
                    changeEmailCode = WebEncoders.Base64UrlEncode(System.Text.Encoding.UTF8.GetBytes(changeEmailCode));
                    // build email confirm url
                    var baseUri = new UriBuilder(NavigationManager.BaseUri);
                    // The link keeps only the scheme, host and port of the base URI, so any base
                    // path is dropped. The token for the reloaded user was Base64Url-encoded from
                    // its UTF-8 bytes so it fits in the query as is. The email is escaped with
                    // EscapeDataString, and a null address becomes empty.
                    var callbackUri = new UriBuilder(baseUri.Scheme, baseUri.Host, baseUri.Port, $"/Identity/Account/ConfirmEmailChange", $"?userId={userId}&email={Uri.EscapeDataString(message.NewEmail ?? string.Empty)}&code={changeEmailCode}");
                    // HtmlEncoder turns each & between query parameters into &amp; so the link can
                    // sit in HTML content; the message carries the new address and this encoded
                    // link.
                    await EventBus.PublishAsync(new Core.Messages.ConfirmEmailMessage(message.NewEmail, System.Text.Encodings.Web.HtmlEncoder.Default.Encode(callbackUri.Uri.ToString())));


                }
                else
                {
                    // A failure here publishes a danger toast and sends no confirmation; a
                    // username already changed above is not reverted.
                    var errors = string.Join('\n', result.Errors.Select(r => r.Description));
                    Logger.LogError($"Unable to update user. {errors}");
                    await EventBus.PublishAsync(new Soltelin.Patternfly.Messages.ToastMessage("User email address could not be updated.", Soltelin.Patternfly.Components.Alert.AlertColor.Danger, errors));

                }
            }
        }

        /// <summary>
        /// Emits two sibling components: the stack with the page content and a PatternflyOnPage
        /// holding the modals. Sequence numbers are fixed literals so Blazor's diff can match
        /// frames between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PatternflyStack>(0);
            builder.AddAttribute(1, "Gutter", true);
            builder.AddAttribute(2, "ChildContent", new RenderFragment(BuildStackContent));
            builder.CloseComponent();

            builder.OpenComponent<PatternflyOnPage>(3);
            builder.AddAttribute(4, "ChildContent", new RenderFragment(BuildModals));
            builder.CloseComponent();
        }

        /// <summary>
        /// Lays out three stack items in order: heading, user list and Back button. Each nested
        /// fragment numbers its own frames from 0.
        /// </summary>
        private void BuildStackContent(RenderTreeBuilder builder)
        {
            // Heading
            builder.OpenComponent<PatternflyStackItem>(0);
            builder.AddAttribute(1, "ChildContent", new RenderFragment(heading =>
            {
                heading.OpenComponent<PatternflyH1>(0);
                heading.AddAttribute(1, "ChildContent", new RenderFragment(text => text.AddContent(0, "User Management")));
                heading.CloseComponent();
            }));
            builder.CloseComponent();

            // User list
            builder.OpenComponent<PatternflyStackItem>(2);
            builder.AddAttribute(3, "ChildContent", new RenderFragment(BuildUserList));
            builder.CloseComponent();

            // Back button
            builder.OpenComponent<PatternflyStackItem>(4);
            builder.AddAttribute(5, "ChildContent", new RenderFragment(footer =>
            {
                footer.OpenComponent<PatternflyButton>(0);
                footer.AddAttribute(1, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateBack));
                footer.AddAttribute(2, "Color", ButtonColor.Secondary);
                footer.AddAttribute(3, "ChildContent", new RenderFragment(text => text.AddContent(0, "Back")));
                footer.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Configures the paginated list with LoadItems as its page source, a toolbar button that
        /// opens the create modal, the row template and an empty-state message. It also captures
        /// the list instance into dataList for later Refresh calls.
        /// </summary>
        private void BuildUserList(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PatternflyPaginatedDataList<IdentityUser, string>>(0);
            builder.AddAttribute(1, "OnLoadItems", new Func<DataPageLoadArgs<string>, Task<DataPageLoadResult<IdentityUser>>>(LoadItems));
            builder.AddAttribute(2, "ToolbarItems", new RenderFragment(toolbar =>
            {
                toolbar.OpenComponent<PatternflyButton>(0);
                toolbar.AddAttribute(1, "Color", ButtonColor.Primary);
                toolbar.AddAttribute(2, "Icon", "plus");
                toolbar.AddAttribute(3, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await createUserModal.Show()));
                toolbar.AddAttribute(4, "ChildContent", new RenderFragment(text => text.AddContent(0, "User")));
                toolbar.CloseComponent();
            }));
            builder.AddAttribute(3, "ItemTemplate", new RenderFragment<IdentityUser>(BuildUserRow));
            builder.AddAttribute(4, "NoItemsMessage", new RenderFragment(empty =>
                empty.AddMarkupContent(0, "<div class=\"pf-u-background-color-100 pf-u-p-md\">No users found.</div>")));
            builder.AddComponentReferenceCapture(5, component => dataList = component as PatternflyPaginatedDataList<IdentityUser, string>);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds one row per user: icon, name, optional confirmation badge, secondary email line,
        /// role labels and a kebab menu with Change email and Delete.
        /// </summary>
        private RenderFragment BuildUserRow(IdentityUser user) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pf-c-data-list__item-row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "pf-c-data-list__item-content");

            // User icon
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "pf-c-data-list__cell pf-m-icon");
            builder.OpenComponent<Icon>(6);
            builder.AddAttribute(7, "Name", "user");
            builder.AddAttribute(8, "Size", Icon.SizeEnum.Large);
            builder.CloseComponent();
            builder.CloseElement();

            // User details
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "pf-c-data-list__cell");

            builder.OpenElement(11, "div");
            builder.OpenElement(12, "span");
            // Shows UserName, falling back to Email when it is null.
            builder.AddContent(13, user.UserName ?? user.Email);
            builder.CloseElement();
            // The confirmation badge appears only when the options require a confirmed email. The
            // two branches use distinct sequence numbers so the diff treats them as different
            // content.
            if (IdentityOptions.Value.RequireConfirmedEmail)
            {
                if (user.EmailConfirmed)
                {
                    builder.OpenElement(14, "span");
                    builder.AddAttribute(15, "class", "pf-u-success-color-100 pf-u-mx-sm");
                    builder.AddAttribute(16, "title", "Email confirmed");
                    builder.OpenComponent<Icon>(17);
                    builder.AddAttribute(18, "Name", "check-circle");
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(19, "span");
                    builder.AddAttribute(20, "class", "pf-u-warning-color-100 pf-u-mx-sm");
                    builder.AddAttribute(21, "title", "Email NOT confirmed");
                    builder.OpenComponent<Icon>(22);
                    builder.AddAttribute(23, "Name", "exclamation-circle");
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            // Shows the email as a second line only when it is non-empty and differs from
            // UserName. For example, a user named admin with a separate address shows both, while
            // a user whose username is the address shows it once.
            if (!string.IsNullOrEmpty(user.Email) && user.UserName != user.Email)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "pf-u-color-200 pf-u-font-size-sm");
                builder.OpenComponent<Icon>(26);
                builder.AddAttribute(27, "Name", "envelope");
                builder.CloseComponent();
                builder.AddContent(28, " ");
                builder.AddContent(29, user.Email);
                builder.CloseElement();
            }

            // Roles
            builder.OpenElement(30, "div");
            // Indexing throws if LoadItems has not cached this user's Id; the null fallback covers
            // only a null stored value.
            foreach (var role in roleLookup[user.Id] ?? Enumerable.Empty<string>())
            {
                builder.OpenComponent<PatternflyLabel>(31);
                builder.AddAttribute(32, "Compact", true);
                builder.AddAttribute(33, "Color", LabelColor.Green);
                builder.AddAttribute(34, "Icon", "shield-alt");
                builder.AddAttribute(35, "Text", role);
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Actions
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "pf-c-data-list__item-action");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "pf-c-data-list__action");
            builder.OpenComponent<PatternflyDropdown>(40);
            builder.AddAttribute(41, "Style", DropdownStyle.Kebab);
            builder.AddAttribute(42, "AlignRight", true);
            builder.AddAttribute(43, "ChildContent", new RenderFragment(menu =>
            {
                menu.OpenComponent<PatternflyDropdownButton>(0);
                menu.AddAttribute(1, "Icon", "envelope");
                // Each menu callback closes over this row's user, so the modal receives that row's
                // IdentityUser instance.
                menu.AddAttribute(2, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await changeEmailModal.ChangeUserEmail(user)));
                menu.AddAttribute(3, "title", "Change email address");
                menu.AddAttribute(4, "ChildContent", new RenderFragment(text => text.AddContent(0, "Change email")));
                menu.CloseComponent();

                menu.OpenComponent<PatternflyDropdownButton>(5);
                menu.AddAttribute(6, "Icon", "trash");
                menu.AddAttribute(7, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await confirmDeleteModal.ConfirmUserDelete(user)));
                // Delete is disabled on the signed-in user's own row, as decided by IsCurrentUser
                // against the user recorded in LoadItems.
                menu.AddAttribute(8, "Disabled", IsCurrentUser(user));
                menu.AddAttribute(9, "title", "Delete this user profile");
                menu.AddAttribute(10, "ChildContent", new RenderFragment(text => text.AddContent(0, "Delete")));
                menu.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        };

        /// <summary>
        /// Each modal reference is captured on render, so the toolbar and row-menu callbacks can
        /// call Show, ChangeUserEmail and ConfirmUserDelete on them.
        /// </summary>
        private void BuildModals(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CreateUserModal>(0);
            builder.AddComponentReferenceCapture(1, component => createUserModal = component as CreateUserModal);
            builder.CloseComponent();

            builder.OpenComponent<ConfirmUserDeleteModal>(2);
            builder.AddComponentReferenceCapture(3, component => confirmDeleteModal = component as ConfirmUserDeleteModal);
            builder.CloseComponent();

            builder.OpenComponent<ChangeEmailModal>(4);
            builder.AddComponentReferenceCapture(5, component => changeEmailModal = component as ChangeEmailModal);
            builder.CloseComponent();
        }
    }

}
