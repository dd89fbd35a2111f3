/*
 * Serves the signed-in user's self-service account actions through ASP.NET Core Identity's
 * UserManager and SignInManager. GET actions load the current user from the request principal and
 * render a view. POST actions change the account, then either re-render the view with errors or go
 * through Status, which puts a message in TempData and redirects so the following GET can show it.
 * An email change is not applied here: a confirmation message linking to the Account controller's
 * ConfirmEmailChange is published on the client event bus. ChangePassword and RemoveLogin refresh
 * the sign-in cookie, and deleting the account signs the user out.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Soltelin.EventBus;
using RadZen.Identity.Core.Messages;
using RadZen.Identity.Core.Models;

namespace RadZen.Identity.UI.Controllers;

/// <summary>The signed-in user's own account pages at /Identity/Manage, one action per registered manage item.</summary>
[Area("Identity")]
[Authorize]
public class ManageController : Controller
{
    private readonly UserManager<IdentityUser> userManager;
    private readonly SignInManager<IdentityUser> signInManager;
    private readonly IClientEventBus eventBus;

    public ManageController(UserManager<IdentityUser> userManager, SignInManager<IdentityUser> signInManager, IClientEventBus eventBus)
    {
        this.userManager = userManager;
        this.signInManager = signInManager;
        this.eventBus = eventBus;
    }

    /// <summary>
    /// Resolves the user entity from the claims principal of the current request through
    /// UserManager.
    /// </summary>
    private Task<IdentityUser> CurrentUser() => userManager.GetUserAsync(User);

    /// <summary>Shows the message on the given page (this action's page unless told).</summary>
    private IActionResult Status(string message, string action = null)
    {
        TempData["StatusMessage"] = message;
        // The redirect means a browser refresh does not resubmit the form. With no action given,
        // it targets the current action's name, so a POST to ChangePassword lands on the GET
        // ChangePassword.
        return RedirectToAction(action ?? ControllerContext.ActionDescriptor.ActionName);
    }

    /// <summary>
    /// Each Identity error becomes a model-level ModelState error under the empty key, and the
    /// action's view is re-rendered with the posted model so the validation summary lists them.
    /// </summary>
    private IActionResult Errors(IdentityResult result, object model)
    {
        foreach (var error in result.Errors)
        {
            ModelState.AddModelError(string.Empty, error.Description);
        }
        return View(model);
    }

    public IActionResult Index() => View();

    [HttpGet]
    public async Task<IActionResult> Email()
    {
        var user = await CurrentUser();
        return View(new ChangeEmailModel { Email = user.Email, IsEmailConfirmed = user.EmailConfirmed });
    }

    [HttpPost]
    public async Task<IActionResult> Email(ChangeEmailModel model)
    {
        var user = await CurrentUser();
        if (!ModelState.IsValid)
        {
            return View(model);
        }
        // The change-email token is turned into UTF-8 bytes and then Base64Url text so it survives
        // as a query-string value. Whoever handles the link has to reverse both steps before
        // verifying it.
        var code = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(await userManager.GenerateChangeEmailTokenAsync(user, model.NewEmail)));
        // Passing Request.Scheme makes Url.Action return an absolute link. The link carries the
        // user id, the new email and the encoded token. This action does not change the email
        // stored on the account.
        var callbackUrl = Url.Action("ConfirmEmailChange", "Account", new { area = "Identity", userId = user.Id, email = model.NewEmail, code }, Request.Scheme);
        await eventBus.PublishAsync(new ConfirmEmailMessage(model.NewEmail, callbackUrl));
        return Status("Confirmation link to change email sent. Please check your email.");
    }

    [HttpGet]
    public IActionResult ChangePassword() => View(new ChangePasswordModel());

    [HttpPost]
    public async Task<IActionResult> ChangePassword(ChangePasswordModel model)
    {
        if (!ModelState.IsValid)
        {
            return View(model);
        }
        var user = await CurrentUser();
        // ChangePasswordAsync checks the old password itself, so a wrong old password comes back
        // as an Identity error shown by Errors.
        var result = await userManager.ChangePasswordAsync(user, model.OldPassword, model.NewPassword);
        if (!result.Succeeded)
        {
            return Errors(result, model);
        }
        // Changing the password gives the user a new security stamp, and reissuing the cookie puts
        // that stamp in the current session. Without this, the session would fail the stamp
        // comparison in RevalidatingIdentityAuthenticationStateProvider.
        await signInManager.RefreshSignInAsync(user);
        return Status("Your password has been changed.");
    }

    [HttpGet]
    public async Task<IActionResult> TwoFactorAuthentication()
    {
        var user = await CurrentUser();
        // A user who has never set up an authenticator has no key, so one is generated and read
        // back. After that, the same key is shown on every visit until it is reset.
        var key = await userManager.GetAuthenticatorKeyAsync(user);
        if (string.IsNullOrEmpty(key))
        {
            await userManager.ResetAuthenticatorKeyAsync(user);
            key = await userManager.GetAuthenticatorKeyAsync(user);
        }
        ViewBag.Enabled = await userManager.GetTwoFactorEnabledAsync(user);
        ViewBag.RecoveryCodesLeft = await userManager.CountRecoveryCodesAsync(user);
        ViewBag.SharedKey = key;
        return View(new LoginWith2faModel());
    }

    [HttpPost]
    public async Task<IActionResult> TwoFactorAuthentication(LoginWith2faModel model)
    {
        var user = await CurrentUser();
        // Spaces and hyphens are stripped, so "123 456" and "123-456" both become "123456". A null
        // code stays null and is then checked as an empty string.
        var code = model.TwoFactorCode?.Replace(" ", string.Empty).Replace("-", string.Empty);
        if (!await userManager.VerifyTwoFactorTokenAsync(user, userManager.Options.Tokens.AuthenticatorTokenProvider, code ?? string.Empty))
        {
            // A failed code redirects back to the GET page and leaves two-factor settings
            // unchanged.
            return Status("Verification code is invalid.");
        }
        await userManager.SetTwoFactorEnabledAsync(user, true);
        // Turning two-factor on issues a fresh set of recovery codes and shows them straight away.
        return await GenerateRecoveryCodes();
    }

    [HttpPost]
    public async Task<IActionResult> GenerateRecoveryCodes() =>
        View("ShowRecoveryCodes", new ShowRecoveryCodesModel { RecoveryCodes = await userManager.GenerateNewTwoFactorRecoveryCodesAsync(await CurrentUser(), 10) });

    [HttpPost]
    public async Task<IActionResult> Disable2fa()
    {
        var user = await CurrentUser();
        await userManager.SetTwoFactorEnabledAsync(user, false);
        // Resetting the key after disabling means re-enabling needs the authenticator app set up
        // again with a new key.
        await userManager.ResetAuthenticatorKeyAsync(user);
        // Goes back to the TwoFactorAuthentication page, because Disable2fa has only a POST
        // action.
        return Status("Two-factor authentication has been disabled.", nameof(TwoFactorAuthentication));
    }

    [HttpGet]
    public async Task<IActionResult> ExternalLogins()
    {
        var user = await CurrentUser();
        var currentLogins = await userManager.GetLoginsAsync(user);
        // OtherLogins holds the schemes not yet linked, matched by provider name. Removal is
        // offered only if the user keeps a way to sign in: with no password, two logins show the
        // button and one login hides it.
        return View(new ExternalLoginsModel
        {
            CurrentLogins = currentLogins,
            OtherLogins = (await signInManager.GetExternalAuthenticationSchemesAsync()).Where(s => currentLogins.All(l => l.LoginProvider != s.Name)).ToList(),
            ShowRemoveButton = user.PasswordHash != null || currentLogins.Count > 1
        });
    }

    [HttpPost]
    public IActionResult LinkLogin(string provider)
    {
        // Putting the current user's id into the authentication properties lets
        // GetExternalLoginInfoAsync(user.Id) in LinkLoginCallback match the callback to this user.
        // After the provider, the browser returns to LinkLoginCallback.
        var properties = signInManager.ConfigureExternalAuthenticationProperties(provider, Url.Action(nameof(LinkLoginCallback)), userManager.GetUserId(User));
        return new ChallengeResult(provider, properties);
    }

    [HttpGet]
    public async Task<IActionResult> LinkLoginCallback()
    {
        var user = await CurrentUser();
        var info = await signInManager.GetExternalLoginInfoAsync(user.Id);
        // Missing external login info counts as a failure with no error details, and only the
        // generic message is shown.
        var result = info == null ? IdentityResult.Failed() : await userManager.AddLoginAsync(user, info);
        return Status(result.Succeeded ? "The external login was added." : "The external login was not added.", nameof(ExternalLogins));
    }

    [HttpPost]
    public async Task<IActionResult> RemoveLogin(LoginProviderModel model)
    {
        var user = await CurrentUser();
        var result = await userManager.RemoveLoginAsync(user, model.LoginProvider, model.ProviderKey);
        // The cookie is refreshed whether or not the removal succeeded.
        await signInManager.RefreshSignInAsync(user);
        return Status(result.Succeeded ? "The external login was removed." : "The external login was not removed.", nameof(ExternalLogins));
    }

    [HttpGet]
    public async Task<IActionResult> PersonalData() =>
        View(new DeletePersonalDataModel { RequirePassword = await userManager.HasPasswordAsync(await CurrentUser()) });

    [HttpPost]
    public async Task<IActionResult> DownloadPersonalData()
    {
        var user = await CurrentUser();
        // Reflection over IdentityUser keeps only the properties marked [PersonalData], each keyed
        // by property name with its string value or null.
        var data = typeof(IdentityUser).GetProperties().Where(p => Attribute.IsDefined(p, typeof(PersonalDataAttribute))).ToDictionary(p => p.Name, p => p.GetValue(user)?.ToString());
        foreach (var login in await userManager.GetLoginsAsync(user))
        {
            // Adds one entry for each linked external login, keyed by its provider name.
            data.Add($"{login.LoginProvider} external login provider key", login.ProviderKey);
        }
        return File(JsonSerializer.SerializeToUtf8Bytes(data), "application/json", "PersonalData.json");
    }

    [HttpPost]
    public async Task<IActionResult> PersonalData(DeletePersonalDataModel model)
    {
        var user = await CurrentUser();
        // RequirePassword is worked out again from the stored user rather than taken from the
        // posted form, so posting false cannot skip the password check.
        model.RequirePassword = await userManager.HasPasswordAsync(user);
        // A missing password is checked as an empty string.
        if (model.RequirePassword && !await userManager.CheckPasswordAsync(user, model.Password ?? string.Empty))
        {
            ModelState.AddModelError(string.Empty, "Incorrect password.");
            return View(model);
        }
        var result = await userManager.DeleteAsync(user);
        if (!result.Succeeded)
        {
            return Errors(result, model);
        }
        // Deletion has already succeeded, so the now-orphaned cookie is cleared. LocalRedirect
        // then sends the user to the site root.
        await signInManager.SignOutAsync();
        return LocalRedirect("/");
    }
}
