/*
 * Runs the account pages of an ASP.NET Core Identity area: password login, two-factor and
 * recovery-code login, external-provider login and sign-up, local registration, logout, email
 * confirmation and change, and password reset. The constructor resolves the logger, event bus,
 * options and audit logger once. Each action then creates its own DI scope and resolves
 * SignInManager and UserManager from it, so those services live only for that action. Emails are
 * never sent here: confirmation and reset tokens are Base64Url-encoded into callback URLs built on
 * the "Identity" route, published as messages on the event bus, and decoded again by the matching
 * GET or POST action. Password login hands over to LoginWith2fa through the two-factor cookie that
 * PasswordSignInAsync sets. Lockout outcomes redirect to Lockout, and most final outcomes render
 * the shared StatusView with a StatusViewModel.
 */
using System;
using System.Text;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RadZen.Common.EmailNotifier;
using RadZen.Identity.Core.Models;
using RadZen.Identity.Core.Options;
using RadZen.Identity.Core.Services;
using RadZen.Identity.Core.Messages;
using Soltelin.EventBus;
using Microsoft.Extensions.Options;

namespace RadZen.Identity.Core.Controllers;

/// <summary>
/// MVC controller responsible for handling account activities.
/// </summary>
[Area("Identity")]
public class AccountControllerBase<TIdentityUser, TKey> : Controller where TIdentityUser : IdentityUser<TKey>, new() where TKey : IEquatable<TKey>
{
    /// <summary>
    /// Used only for error-level diagnostics, such as a user id or email that cannot be found;
    /// security events go to auditLogger instead.
    /// </summary>
    private readonly ILogger logger;
    /// <summary>
    /// Receives confirmation, password-reset and registration messages; delivery of the actual
    /// emails happens wherever those messages are handled.
    /// </summary>
    private readonly IClientEventBus eventBus;
    /// <summary>
    /// Read only by the login GET, to tell the view whether registration is enabled.
    /// </summary>
    private readonly IOptions<RadzenIdentityOptions> identityOptions;
    /// <summary>
    /// Kept so that each action can create its own scope for the scoped Identity managers.
    /// </summary>
    private readonly IServiceProvider serviceProvider;
    /// <summary>
    /// Records audit entries; the calls below pass a user object, a username string, or only an IP
    /// address when no user is known.
    /// </summary>
    private readonly AuditLoggingService<TIdentityUser, TKey> auditLogger;

    /// <summary>
    /// Initializes a new instance of the <see cref="AccountControllerBase{TIdentityUser, TKey}"/> class.
    /// </summary>
    /// <param name="serviceProvider">The service provider used to resolve the controller's services.</param>
    protected AccountControllerBase(IServiceProvider serviceProvider)
    {
        // GetRequiredService throws if a service is unregistered, so a missing registration fails
        // when the controller is constructed, before any action logic runs.
        this.logger = serviceProvider.GetRequiredService<ILogger<AccountControllerBase<TIdentityUser, TKey>>>();
        this.eventBus = serviceProvider.GetRequiredService<IClientEventBus>();
        this.identityOptions = serviceProvider.GetRequiredService<IOptions<RadzenIdentityOptions>>();
        this.auditLogger = serviceProvider.GetRequiredService<AuditLoggingService<TIdentityUser, TKey>>();

        this.serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Shows the login form with the external providers and the registration switch.
    /// </summary>
    [HttpGet]
    [ActionName("Login")]
    public async Task<IActionResult> Login([FromQuery] string returnUrl = null)
    {
        // The scope and the SignInManager resolved from it are disposed when the action returns.
        using var scope = serviceProvider.CreateScope();
        var signInManager = scope.ServiceProvider.GetRequiredService<SignInManager<TIdentityUser>>();

        // With no returnUrl, the app root "~/" is resolved through Url.Content, for example to "/"
        // or "/app/" under a path base.
        if (returnUrl == null)
        {
            returnUrl = Url.Content("~/");
        }

        // Clear the existing external cookie to ensure a clean login process
        await HttpContext.SignOutAsync(IdentityConstants.ExternalScheme);

        // External schemes come from the authentication configuration, so the list is rebuilt on
        // every request.
        var loginModel = new LoginModel
        {
            ReturnUrl = returnUrl,
            ExternalProviders = await signInManager.GetExternalAuthenticationSchemesAsync(),
            RegistrationEnabled = identityOptions.Value.EnableRegistration
        };

        return View(loginModel);
    }

    [HttpPost]
    [ActionName("Login")]
    public async Task<IActionResult> LoginPost(LoginModel model)
    {
        // Captured for audit entries; RemoteIpAddress can be null when the connection has no
        // remote address.
        IPAddress clientIp = HttpContext.Connection.RemoteIpAddress;

        // LocalRedirect later throws for a non-local URL, so only local return targets can
        // complete a successful login.
        model.ReturnUrl ??= Url.Content("~/");

        // Get current scope
        using var scope = serviceProvider.CreateScope();

        var signInManager = scope.ServiceProvider.GetRequiredService<SignInManager<TIdentityUser>>();

        // update external logins
        ViewBag.ExternalLogins = (await signInManager.GetExternalAuthenticationSchemesAsync()).ToList();

        if (ModelState.IsValid)
        {
            // This doesn't count login failures towards lockout only two factor authentication
            // To enable password failures to trigger lockout, set lockoutOnFailure: true
            var result = await signInManager.PasswordSignInAsync(model.Username, model.Password, model.RememberMe, lockoutOnFailure: false);

            // Outcomes are checked in the order Succeeded, RequiresTwoFactor, IsLockedOut; any
            // other result, including NotAllowed, counts as an invalid attempt.
            if (result.Succeeded)
            {
                // A successful sign-in is audited under the username exactly as typed.
                auditLogger.LogAudit(model.Username, clientIp, "Logged in.");

                return LocalRedirect(model.ReturnUrl);
            }
            else if (result.RequiresTwoFactor)
            {
                // PasswordSignInAsync has already stored the pending user in the two-factor
                // cookie, which LoginWith2fa reads back. ReturnUrl and RememberMe travel as query
                // values so the second step can bind them.
                return RedirectToAction("LoginWith2fa", new { model.ReturnUrl, model.RememberMe });
            }
            else if (result.IsLockedOut)
            {
                // Audited before redirecting, so the lockout is recorded even though the Lockout
                // page itself logs nothing.
                auditLogger.LogAudit(model.Username, clientIp, "Login failed. Account locked out.");
                return RedirectToAction("Lockout");
            }
            else
            {
                // The username is logged as typed, whether or not such an account exists.
                auditLogger.LogAudit(model.Username, clientIp, "Invalid login attempt.");
                ModelState.AddModelError(string.Empty, "Invalid login attempt.");
                return View(model);
            }
        }

        // If we got this far, something failed, redisplay form
        return View("Login", model);
    }

    /// <summary>
    /// The GET only shows a confirmation page; the sign-out itself needs the POST below.
    /// </summary>
    [HttpGet]
    [Authorize]
    [ActionName("Logout")]
    public IActionResult Logout()
    {
        return View();
    }

    [Authorize]
    [HttpPost]
    [ActionName("Logout")]
    public async Task<IActionResult> LogoutPost(string returnUrl = "/")
    {
        IPAddress clientIp = HttpContext.Connection.RemoteIpAddress;

        using var scope = serviceProvider.CreateScope();

        var signInManager = scope.ServiceProvider.GetRequiredService<SignInManager<TIdentityUser>>();
        // Clears the application identity cookie and any external or two-factor cookies the
        // sign-in manager manages.
        await signInManager.SignOutAsync();

        // The name comes from HttpContext.User, which still holds the principal authenticated for
        // this request even after the sign-out; "??" is logged when there is no name.
        auditLogger.LogAudit(Request.HttpContext.User.Identity?.Name ?? "??", clientIp, "Logged out.");

        // Because returnUrl defaults to "/", the Logout view is shown only when binding explicitly
        // yields null.
        if (returnUrl != null)
        {
            // LocalRedirect throws for an absolute external URL, so the post-logout target has to
            // be local.
            return LocalRedirect(returnUrl);
        }
        else
        {
            return View("Logout");
        }
    }

    /// <summary>
    /// Target of the confirmation links that the registration, external sign-up and resend actions
    /// build.
    /// </summary>
    [HttpGet]
    [ActionName("ConfirmEmail")]
    public async Task<IActionResult> ConfirmEmailGet([FromQuery] string userId, [FromQuery] string code)
    {
        IPAddress clientIp = HttpContext.Connection.RemoteIpAddress;
        // A link missing either value sends the user home without any audit entry.
        if (userId == null || code == null)
        {
            return LocalRedirect("/");
        }

        using var scope = serviceProvider.CreateScope();

        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<TIdentityUser>>();
        // The id arrives as a string; FindByIdAsync converts it to the store key type.
        var user = await userManager.FindByIdAsync(userId);

        if (user == null)
        {
            logger.LogError("Unable to load user with ID [{UserId}]", userId);

            // The 404 body echoes the user id from the query string.
            return NotFound($"Unable to load user with ID '{userId}'.");
        }

        auditLogger.LogAudit(user, clientIp, "Confirming email address");

        // Reverses the link encoding: Base64Url text becomes bytes, then UTF-8 text becomes the
        // raw token. A malformed value throws a FormatException instead of producing a failed
        // IdentityResult.
        code = Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(code));
        // ConfirmEmailAsync validates the token for this user and marks the email as confirmed
        // only on success.
        var result = await userManager.ConfirmEmailAsync(user, code);
        StatusViewModel statusView;
        if (result.Succeeded)
        {
            auditLogger.LogAudit(user, clientIp, "Email successfully confirmed");
            statusView = new StatusViewModel("Email Confirmation", Url.Action("Login"), "Login", true, "Thank you for confirming your email.");
        }
        else
        {
            // Error descriptions are joined with ". ", so two errors "A" and "B" are logged as "A.
            // B".
            auditLogger.LogAudit(user, clientIp, "Failed to confirm user email address: {Errors}", string.Join(". ", result.Errors.Select(e => e.Description)));
            statusView = new StatusViewModel("Email Confirmation", Url.Action("Login"), "Login", false, "Error confirming your email.");
        }

        return View("StatusView", statusView);
    }

    /// <summary>
    /// Target of email-change links, which carry the new address alongside the user id and token.
    /// </summary>
    [HttpGet]
    [ActionName("ConfirmEmailChange")]
    public async Task<IActionResult> ConfirmEmailChangeGet([FromQuery] string userId, [FromQuery] string email, [FromQuery] string code)
    {
        IPAddress clientIp = HttpContext.Connection.RemoteIpAddress;
        // All three values are required; an empty or absent value redirects home.
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(code))
        {
            return LocalRedirect("/");
        }

        using var scope = serviceProvider.CreateScope();

        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<TIdentityUser>>();
        var signInManager = scope.ServiceProvider.GetRequiredService<SignInManager<TIdentityUser>>();
        var user = await userManager.FindByIdAsync(userId);

        if (user == null)
        {
            logger.LogError("Unable to load user with ID [{UserId}].", userId);
            return NotFound($"Unable to load user with ID '{userId}'.");
        }

        auditLogger.LogAudit(user, clientIp, "Confirming email address change");

        code = Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(code));
        // ChangeEmailAsync checks the token against the new address and, if it is valid, replaces
        // the stored email.
        var changeResult = await userManager.ChangeEmailAsync(user, email, code);
        if (!changeResult.Succeeded)
        {
            auditLogger.LogAudit(user, clientIp, "Failed to confirm email change for user: {Errors}", string.Join(". ", changeResult.Errors.Select(e => e.Description)));
            var statusView = new StatusViewModel("Confirm email", Url.Action("Login"), "Login", false, "Error changing email.");

            return View("StatusView", statusView);
        }

        auditLogger.LogAudit(user, clientIp, "Email address successfully confirmed");

        // Runs only after a successful change, reissuing the sign-in cookie so its claims reflect
        // the new email.
        await signInManager.RefreshSignInAsync(user);
        var viewModel = new StatusViewModel("Confirm Email", Url.Action("Login"), "Login", true, "Thank you for confirming your email change.");

        return View("StatusView", viewModel);
    }

    [HttpGet]
    [ActionName("Lockout")]
    public IActionResult LockoutGet()
    {
        // Shared destination of every lockout redirect in this controller; it needs no user and
        // records nothing.
        var viewModel = new StatusViewModel("Locked Out", Url.Action("Login"), "Login", false, "This account has been locked out, please try again later.");
        return View("StatusView", viewModel);
    }

    [HttpGet]
    [ActionName("ExternalLogin")]
    public IActionResult ExternalLoginGet()
    {
        // A plain GET on this route has no provider to challenge, so it falls back to the login
        // page.
        return RedirectToAction("Login");
    }

    /// <summary>
    /// Starts an external login; provider is the scheme name posted by a button on the login or
    /// register form.
    /// </summary>
    [HttpPost]
    [ActionName("ExternalLogin")]
    public IActionResult ExternalLoginPost(string provider, [FromQuery] string returnUrl = null)
    {
        // Get current scope
        using var scope = serviceProvider.CreateScope();

        var signInManager = scope.ServiceProvider.GetRequiredService<SignInManager<TIdentityUser>>();
        // Request a redirect to the external login provider.
        string redirectUrl = Url.RouteUrl("Identity", new { area = "Identity", action = "ExternalLoginCallback", controller = "Account", returnUrl }, Request.Scheme);

        // Stores the callback URL and the provider in the authentication properties that the
        // external handler round-trips.
        var properties = signInManager.ConfigureExternalAuthenticationProperties(provider, redirectUrl);

        // The provider's authentication handler performs the redirect; the managers' scope is not
        // needed after the properties are built.
        return new ChallengeResult(provider, properties);
    }

    [HttpGet]
    [ActionName("ExternalLoginCallback")]
    public async Task<IActionResult> ExternalLoginCallbackAsync([FromQuery] string returnUrl = null, [FromQuery] string remoteError = null)
    {
        IPAddress clientIp = HttpContext.Connection.RemoteIpAddress;

        // Defaults to the app root when the callback arrives without a return URL.
        returnUrl ??= Url.Content("~/");

        // remoteError is set when the provider reports an error; its text is audited and also
        // shown to the user.
        if (remoteError != null)
        {
            auditLogger.LogAudit(clientIp, "External login failed - Remote Error: {RemoteError}", remoteError);

            var errorStatusView = new StatusViewModel("External Login Failed", Url.Action("Login"), "Login", false, "Error from external provider: " + remoteError);

            return View("StatusView", errorStatusView);
        }

        // Get current scope
        using var scope = serviceProvider.CreateScope();

        var signInManager = scope.ServiceProvider.GetRequiredService<SignInManager<TIdentityUser>>();
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<TIdentityUser>>();

        // Reads the external cookie written by the provider's handler; it is null when that cookie
        // is missing, for example when the callback is opened directly.
        var info = await signInManager.GetExternalLoginInfoAsync();

        if (info == null)
        {
            auditLogger.LogAudit(clientIp, "External login failed - failed to retrieve external login info");
            var errorStatusView = new StatusViewModel("External Login Failed", Url.Action("Login"), "Login", false, "Error loading external login information.");
            return View("StatusView", errorStatusView);
        }

        // Sign in the user with this external login provider if the user already has a login.
        var result = await signInManager.ExternalLoginSignInAsync(info.LoginProvider, info.ProviderKey, false, true);

        if (result.Succeeded)
        {
            // The sign-in result carries no user, so the user is looked up by provider and key
            // only for the audit entry.
            var user = await userManager.FindByLoginAsync(info.LoginProvider, info.ProviderKey);

            auditLogger.LogAudit(user, clientIp, "Logged in with [{LoginProvider}]", info.LoginProvider);

            return LocalRedirect(returnUrl);
        }

        // Every result other than success or lockout, such as NotAllowed, falls through to the
        // sign-up form below.
        if (result.IsLockedOut)
        {
            var user = await userManager.FindByLoginAsync(info.LoginProvider, info.ProviderKey);

            auditLogger.LogAudit(user, clientIp, "External login with [{LoginProvider}] failed due to user being locked out", info.LoginProvider);

            return RedirectToAction("Lockout");
        }

        // If the user does not have an account, then ask the user to create an account.
        var externalLoginModel = new ExternalLoginModel
        {
            ReturnUrl = returnUrl,
            ProviderDisplayName = info.ProviderDisplayName
        };

        // The email field is prefilled only if the provider supplied an email claim;
        // FindFirstValue returns the first such claim.
        if (info.Principal.HasClaim(c => c.Type == ClaimTypes.Email))
        {
            externalLoginModel.Email = info.Principal.FindFirstValue(ClaimTypes.Email);
        }

        return View("ExternalLogin", externalLoginModel);
    }

    /// <summary>
    /// Route matching on action names is case-insensitive, so the lowercase name still matches
    /// mixed-case URLs.
    /// </summary>
    [HttpPost]
    [ActionName("externalloginregister")]
    public async Task<IActionResult> ExternalLoginRegisterPostAsync(ExternalLoginModel model)
    {
        IPAddress clientIp = HttpContext.Connection.RemoteIpAddress;

        // The return URL comes from the posted model, with the app root as the default.
        string returnUrl = model.ReturnUrl ?? Url.Content("~/");

        using var scope = serviceProvider.CreateScope();

        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<TIdentityUser>>();
        var signInManager = scope.ServiceProvider.GetRequiredService<SignInManager<TIdentityUser>>();

        // Get the information about the user from the external login provider
        var info = await signInManager.GetExternalLoginInfoAsync();

        if (info == null)
        {
            auditLogger.LogAudit(clientIp, "External login failed. Failed to retrieve external login info");
            
            var statusView = new StatusViewModel("External Login Failed", Url.Action("Login"), "Login", false, "Error loading external login information during confirmation.");
            return View("StatusView", statusView);
        }

        // Invalid model state skips account creation and redisplays the form below.
        if (ModelState.IsValid)
        {
            // The email serves as both username and email, as in local registration.
            var user = new TIdentityUser { UserName = model.Email, Email = model.Email };

            // Created without a password, so at this point the account can only sign in through
            // the external login added next.
            var result = await userManager.CreateAsync(user);

            if (result.Succeeded)
            {
                // result is reassigned, so the error loop below reports whichever of the two steps
                // failed.
                result = await userManager.AddLoginAsync(user, info);

                if (result.Succeeded)
                {
                    auditLogger.LogAudit(user, clientIp, "Created an account using {LoginProvider} login", info.LoginProvider);

                    var userId = await userManager.GetUserIdAsync(user);
                    var code = await userManager.GenerateEmailConfirmationTokenAsync(user);
                    // Base64Url encoding keeps characters such as '+' and '/' in the token intact
                    // in the query string; ConfirmEmail decodes them.
                    code = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(code));
                    var callbackUrl = Url.RouteUrl("Identity",
                        new { area = "Identity", controller = "Account", action = "ConfirmEmail", userId = userId, code = code },
                        Request.Scheme);

                    // Two messages go out in order: the confirmation link first, then a
                    // registration notice carrying the new user's key.
                    await eventBus.PublishAsync(new ConfirmEmailMessage(model.Email, callbackUrl));
                    await eventBus.PublishAsync(new UserRegisteredMessage<TKey>(model.Email, user.Id));

                    // RequireConfirmedAccount comes from IdentityOptions; when it is true the user
                    // is not signed in and must confirm by email first.
                    if (userManager.Options.SignIn.RequireConfirmedAccount)
                    {
                        var statusView = new StatusViewModel("Confirm Registration", Url.Action("Login"), "Login", true, "Please check your email to confirm your account.");
                        return View("StatusView", statusView);
                    }
                    else
                    {
                        // Passing the provider name records it as the authentication method of the
                        // new sign-in.
                        await signInManager.SignInAsync(user, isPersistent: false, info.LoginProvider);
                        return LocalRedirect(returnUrl);
                    }
                }
            }

            // Reached only when creation or login linking failed, since every fully successful
            // path has already returned.
            foreach (var error in result.Errors)
            {
                ModelState.AddModelError(string.Empty, error.Description);
            }
        }

        // The provider display name is taken from the external login info again before the form is
        // redisplayed.
        model.ProviderDisplayName = info.ProviderDisplayName;

        return View("ExternalLogin", model);
    }

    /// <summary>
    /// Landing page of reset links; the code stays Base64Url-encoded in the model and is decoded
    /// only in the POST.
    /// </summary>
    [HttpGet]
    [ActionName("ResetPassword")]
    public IActionResult ResetPasswordGet([FromQuery] string code)
    {
        IPAddress clientIp = Request.HttpContext.Connection.RemoteIpAddress;

        // A missing code is audited by IP only, since no user is known yet.
        if (code == null)
        {
            auditLogger.LogAudit(clientIp, "Bad password reset request");
            return BadRequest("A code must be supplied for password reset.");
        }

        var model = new ResetPasswordModel
        {
            Code = code
        };

        return View("ResetPassword", model);
    }

    [HttpPost]
    [ActionName("ResetPassword")]
    public async Task<IActionResult> ResetPasswordPostAsync(ResetPasswordModel model)
    {
        IPAddress clientIp = Request.HttpContext.Connection.RemoteIpAddress;

        // Invalid input is redisplayed before any user lookup.
        if (!ModelState.IsValid)
        {
            return View("ResetPassword", model);
        }

        using var scope = serviceProvider.CreateScope();

        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<TIdentityUser>>();
        var signInManager = scope.ServiceProvider.GetRequiredService<SignInManager<TIdentityUser>>();
        
        // Tries the value as an email first, then as a username; registration sets both to the
        // email, so either normally matches.
        var user = await userManager.FindByEmailAsync(model.Email);
        
        if (user == null)
        {
            user = await userManager.FindByNameAsync(model.Email);
        }

        // Returns the same success message as a real reset, so the response does not show whether
        // the account exists or the code was present.
        if (user == null || string.IsNullOrEmpty(model.Code))
        {
            auditLogger.LogAudit(clientIp, "Password reset failed - no such user [{UserId}]", model.Email);
            var statusView = new StatusViewModel("Password Reset", Url.Action("Login"), "Login", true, "Your password has been reset, please login again.");
            return View("StatusView", statusView);
        }

        // Decodes the Base64Url code from the reset link back to the raw token.
        var code = Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(model.Code));

        // ResetPasswordAsync validates the token for this user and runs the password validators
        // before changing the hash.
        var result = await userManager.ResetPasswordAsync(user, code, model.Password);

        if (result.Succeeded)
        {
            auditLogger.LogAudit(user, clientIp, "Password reset successfully");
            var statusView = new StatusViewModel("Password Reset", Url.Action("Login"), "Login", true, "Your password has been reset, please login again.");
            return View("StatusView", statusView);
        }

        // The errors can come from an invalid or expired token or from password rule failures;
        // each one is shown on the redisplayed form.
        foreach (var error in result.Errors)
        {
            ModelState.AddModelError(string.Empty, error.Description);
        }

        return View("ResetPassword", model);
    }
    
    [HttpGet]
    [ActionName("ForgotPassword")]
    public IActionResult ForgotPasswordGet()
    {
        // Starts the form with an empty model.
        return View("ForgotPassword", new EmailAddressModel());
    }

    [HttpPost]
    [ActionName("ForgotPassword")]
    public async Task<IActionResult> ForgotPasswordPostAsync(EmailAddressModel model)
    {
        IPAddress clientIp = Request.HttpContext.Connection.RemoteIpAddress;

        // Invalid input skips all lookups and redisplays the form.
        if (ModelState.IsValid)
        {
            // Audited before the lookup, so every valid request is recorded, including one for an
            // unknown email.
            auditLogger.LogAudit(clientIp, "Password reset requested with email [{Email}]", model.Email);

            // One status view serves every outcome; it passes no link target, unlike most other
            // status views.
            var statusView = new StatusViewModel("Password Reset", null, null, true, "Please check your email to reset your password.");

            using var scope = serviceProvider.CreateScope();
            
            var userManager = scope.ServiceProvider.GetRequiredService<UserManager<TIdentityUser>>();

            TIdentityUser user;

            // The try covers the lookup and the confirmation check; any exception there is logged
            // and answered with the same view.
            try
            {
                user = await userManager.FindByEmailAsync(model.Email);

                // Only users with a confirmed email get a reset token; unknown and unconfirmed
                // users are logged separately but get the same response.
                if (user == null || !(await userManager.IsEmailConfirmedAsync(user)))
                {
                    if (user == null)
                    {
                        logger.LogError("Unable to send password reset. User not found with email [{Email}].", model.Email);
                    }
                    else
                    {
                        logger.LogError("[{UserId}] Unable to send password reset. User email has not been confirmed.", user.UserName);
                    }

                    // Don't reveal that the user does not exist or is not confirmed
                    return View("StatusView", statusView);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unable to send password reset.");
                return View("StatusView", statusView);
            }

            // For more information on how to enable account confirmation and password reset please 
            // visit https://go.microsoft.com/fwlink/?LinkID=532713
            var code = await userManager.GeneratePasswordResetTokenAsync(user);
            // Base64Url-encodes the token so it survives as a query value; ResetPassword decodes
            // it.
            code = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(code));
            // The link carries only the code, not the user id; the reset POST identifies the user
            // from the address typed into its form.
            var callbackUrl = Url.RouteUrl("Identity", new { area = "Identity", controller = "Account", action = "ResetPassword", code }, Request.Scheme);

            auditLogger.LogAudit(user, clientIp, "Password reset email sent to [{Email}]", model.Email);

            // The reset email is sent wherever this message is handled.
            await eventBus.PublishAsync(new PasswordResetRequestedMessage(model.Email, callbackUrl));

            // Return the same view even if the email address doesn't exist - avoid user enumeration
            return View("StatusView", statusView);
        }

        // If we got this far, something failed, redisplay form
        return View("ForgotPassword", model);
    }

    /// <summary>
    /// Shows the registration form; ReturnUrl stays null here and the POST supplies the default.
    /// </summary>
    [HttpGet]
    [ActionName("Register")]
    public async Task<IActionResult> RegisterGetAsync([FromQuery] string returnUrl = null)
    {
        using var scope = serviceProvider.CreateScope();

        var signInManager = scope.ServiceProvider.GetRequiredService<SignInManager<TIdentityUser>>();

        var registerModel = new RegisterModel 
        { 
            ReturnUrl = returnUrl,
            ExternalLogins = (await signInManager.GetExternalAuthenticationSchemesAsync()).ToList()
        };

        return View("Register", registerModel);
    }

    [HttpPost]
    [ActionName("Register")]
    public async Task<IActionResult> RegisterPostAsync(RegisterModel model)
    {
        IPAddress clientIp = Request.HttpContext.Connection.RemoteIpAddress;

        using var scope = serviceProvider.CreateScope();

        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<TIdentityUser>>();
        var signInManager = scope.ServiceProvider.GetRequiredService<SignInManager<TIdentityUser>>();

        // Defaulted before validation, so a redisplayed form and the final redirect both have a
        // target.
        model.ReturnUrl ??= Url.Content("~/");

        // Repopulated so that a redisplayed form still lists the external providers.
        model.ExternalLogins = (await signInManager.GetExternalAuthenticationSchemesAsync()).ToList();

        if (ModelState.IsValid)
        {
            // Audited before creation, so failed registrations are also recorded with the email.
            auditLogger.LogAudit(clientIp, "Registering user with email [{Email}]", model.Email);

            var user = new TIdentityUser { UserName = model.Email, Email = model.Email };
            // CreateAsync runs the user and password validators; failures are returned in
            // result.Errors rather than thrown.
            var result = await userManager.CreateAsync(user, model.Password);

            if (result.Succeeded)
            {
                auditLogger.LogAudit(user, clientIp, "Created a new account with password");

                var code = await userManager.GenerateEmailConfirmationTokenAsync(user);
                code = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(code));
                // The new user's Id is available after CreateAsync and becomes the userId query
                // value that ConfirmEmail looks up.
                var callbackUrl = Url.RouteUrl("Identity",
                    new { area = "Identity", controller = "Account", action = "ConfirmEmail", userId = user.Id, code = code },
                    Request.Scheme);

                // Publishing order matches the external sign-up: the confirmation link first, then
                // the registration notice.
                await eventBus.PublishAsync(new ConfirmEmailMessage(model.Email, callbackUrl));
                await eventBus.PublishAsync(new UserRegisteredMessage<TKey>(model.Email, user.Id));

                // When confirmed accounts are required, the user is told to check email and is not
                // signed in.
                if (userManager.Options.SignIn.RequireConfirmedAccount)
                {
                    var statusView = new StatusViewModel("Confirm Registration", Url.Action("Login"), "Login", true, "Please check your email to confirm your account.");
                    return View("StatusView", statusView);
                }
                else
                {
                    // Without that requirement the new user is signed in with a session cookie and
                    // sent to the local return URL.
                    await signInManager.SignInAsync(user, isPersistent: false);
                    return LocalRedirect(model.ReturnUrl);
                }
            }
            // Validator errors appear as model-level errors on the redisplayed form.
            foreach (var error in result.Errors)
            {
                ModelState.AddModelError(string.Empty, error.Description);
            }
        }

        // If we got this far, something failed, redisplay form
        return View("Register", model);
    }

    /// <summary>
    /// Second step after a password login that returned RequiresTwoFactor.
    /// </summary>
    [HttpGet]
    [ActionName("LoginWith2fa")]
    public async Task<IActionResult> LoginWith2faGetAsync([FromQuery] bool rememberMe, [FromQuery] string returnUrl = null)
    {
        using var scope = serviceProvider.CreateScope();

        var signInManager = scope.ServiceProvider.GetRequiredService<SignInManager<TIdentityUser>>();
        // Ensure the user has gone through the username & password screen first
        var user = await signInManager.GetTwoFactorAuthenticationUserAsync();

        // With no two-factor cookie, for example when the page is opened directly or the cookie
        // has expired, this throws and the request fails.
        if (user == null)
        {
            throw new InvalidOperationException("Unable to load two-factor authentication user.");
        }

        // RememberMe is carried through the form so the final sign-in keeps the choice made on the
        // first step.
        var model = new LoginWith2faModel
        {
            ReturnUrl = returnUrl,
            RememberMe = rememberMe
        };

        return View("LoginWith2fa", model);
    }

    [HttpPost]
    [ActionName("LoginWith2fa")]
    public async Task<IActionResult> LoginWith2faPostAsync(LoginWith2faModel model)
    {
        IPAddress clientIp = Request.HttpContext.Connection.RemoteIpAddress;

        // Invalid input is redisplayed before the two-factor user is loaded.
        if (!ModelState.IsValid)
        {
            return View("LoginWith2fa", model);
        }

        model.ReturnUrl ??= Url.Content("~/");

        using var scope = serviceProvider.CreateScope();

        var signInManager = scope.ServiceProvider.GetRequiredService<SignInManager<TIdentityUser>>();
        
        // The pending user comes from the two-factor cookie, not from the form.
        var user = await signInManager.GetTwoFactorAuthenticationUserAsync();
        
        if (user == null)
        {
            throw new InvalidOperationException($"Unable to load two-factor authentication user.");
        }

        // Removes spaces and hyphens, so "123 456" and "123-456" both become "123456".
        var authenticatorCode = model.TwoFactorCode.Replace(" ", string.Empty).Replace("-", string.Empty);

        // RememberMe controls cookie persistence; RememberMachine also stores a cookie that lets
        // this browser skip the two-factor step later.
        var result = await signInManager.TwoFactorAuthenticatorSignInAsync(authenticatorCode, model.RememberMe, model.RememberMachine);

        if (result.Succeeded)
        {
            auditLogger.LogAudit(user, clientIp, "Logged in with 2FA");

            return LocalRedirect(model.ReturnUrl);
        }
        else if (result.IsLockedOut)
        {
            auditLogger.LogAudit(user, clientIp, "Login with 2FA failed - account locked out");
            return RedirectToAction("Lockout");
        }
        else
        {
            auditLogger.LogAudit(user, clientIp, "Login with 2FA failed - invalid authenticator code entered");
            ModelState.AddModelError(string.Empty, "Invalid authenticator code.");
            return View("LoginWith2fa", model);
        }
    }

    /// <summary>
    /// Alternative second step for users without their authenticator; it also requires the pending
    /// two-factor cookie.
    /// </summary>
    [HttpGet]
    [ActionName("LoginWithRecoveryCode")]
    public async Task<IActionResult> LoginWithRecoveryCodeGetAsync([FromQuery] string returnUrl = null)
    {
        using var scope = serviceProvider.CreateScope();

        var signInManager = scope.ServiceProvider.GetRequiredService<SignInManager<TIdentityUser>>();
        // Ensure the user has gone through the username & password screen first
        var user = await signInManager.GetTwoFactorAuthenticationUserAsync();
        
        if (user == null)
        {
            throw new InvalidOperationException($"Unable to load two-factor authentication user.");
        }

        // Only the return URL is carried; the recovery sign-in takes no remember options.
        var model = new RecoveryCodeModel { ReturnUrl = returnUrl };

        return View("LoginWithRecoveryCode", model);
    }

    [HttpPost]
    [ActionName("LoginWithRecoveryCode")]
    public async Task<IActionResult> LoginWithRecoveryCodePostAsync(RecoveryCodeModel model)
    {
        IPAddress clientIp = Request.HttpContext.Connection.RemoteIpAddress;

        // Defaulted before validation, so a redisplayed form keeps the target.
        model.ReturnUrl ??= Url.Content("~/");

        if (!ModelState.IsValid)
        {
            return View("LoginWithRecoveryCode", model);
        }

        using var scope = serviceProvider.CreateScope();

        var signInManager = scope.ServiceProvider.GetRequiredService<SignInManager<TIdentityUser>>();

        var user = await signInManager.GetTwoFactorAuthenticationUserAsync();

        if (user == null)
        {
            throw new InvalidOperationException($"Unable to load two-factor authentication user.");
        }

        auditLogger.LogAudit(user, clientIp, "Logging in with recovery code");

        // Removes only spaces, so "abcd efgh" becomes "abcdefgh" while hyphens are kept.
        var code = model.RecoveryCode.Replace(" ", string.Empty);

        // A recovery code is redeemed when used, so each one signs in once at most.
        var result = await signInManager.TwoFactorRecoveryCodeSignInAsync(code);

        if (result.Succeeded)
        {
            auditLogger.LogAudit(user, clientIp, "Logged in with a recovery code");

            return LocalRedirect(model.ReturnUrl);
        }
        else if (result.IsLockedOut)
        {
            auditLogger.LogAudit(user, clientIp, "Login with recovery code failed - account locked out");
            return RedirectToAction("Lockout");
        }
        else
        {
            auditLogger.LogAudit(user, clientIp, "Login with recovery code failed - invalid recovery code");
            ModelState.AddModelError(string.Empty, "Invalid recovery code entered.");
            return View("LoginWithRecoveryCode", model);
        }
    }

    [HttpGet]
    [ActionName("ResendEmailConfirmation")]
    public IActionResult ResendEmailConfirmationGet()
    {
        // Starts the form with an empty model.
        var model = new EmailAddressModel();
        return View("ResendEmailConfirmation", model);
    }

    [HttpPost]
    [ActionName("ResendEmailConfirmation")]
    public async Task<IActionResult> ResendEmailConfirmationPostAsync(EmailAddressModel model)
    {
        IPAddress clientIp = Request.HttpContext.Connection.RemoteIpAddress;

        // Invalid input is redisplayed before any lookup.
        if (!ModelState.IsValid)
        {
            return View("ResendEmailConfirmation", model);
        }

        // Get current scope
        using var scope = serviceProvider.CreateScope();
        
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<TIdentityUser>>();

        // Audited before the lookup, so requests for unknown emails are recorded too.
        auditLogger.LogAudit(clientIp, "Requesting re-send of email confirmation for email [{Email}]", model.Email);

        // The same status view is returned whether or not the user exists or a lookup error
        // occurs.
        var statusView = new StatusViewModel("Resend Confirmation", null, null, true, "Verification email sent. Please check your email.");

        TIdentityUser user;

        // The try covers only the lookup; an unknown email and any exception give the same
        // response, with only the log showing the difference.
        try
        {
            user = await userManager.FindByEmailAsync(model.Email);

            if (user == null)
            {
                logger.LogError("Unable to send email confirmation. User with email [{Email}] not found.", model.Email);
                return View("StatusView", statusView);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unable to send email confirmation.");
            return View("StatusView", statusView);
        }

        // A fresh confirmation token is generated for every found user; the email's confirmation
        // state is not checked here.
        var userId = await userManager.GetUserIdAsync(user);
        var code = await userManager.GenerateEmailConfirmationTokenAsync(user);
        code = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(code));
        // Builds the same ConfirmEmail link as registration, with the id and Base64Url-encoded
        // token as query values.
        var callbackUrl = Url.RouteUrl("Identity", new { area = "Identity", controller = "Account", action = "ConfirmEmail", userId = userId, code = code }, Request.Scheme);

        await eventBus.PublishAsync(new ConfirmEmailMessage(model.Email, callbackUrl));

        // The audit entry uses the stored email, while the message above was addressed to the
        // email as typed.
        auditLogger.LogAudit(user, clientIp, "Confirmation email sent to [{Email}]", user.Email);

        return View("StatusView", statusView);
    }
}
