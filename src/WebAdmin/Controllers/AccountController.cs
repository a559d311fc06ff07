/*
 * Cookie sign-in for the single admin account, plus the browser landing points of external OpenID
 * and SAML sign-ins. The GET actions of Login and Register each check whether a password is stored
 * in the web admin configuration file, and each redirects to the other, so only one of the two
 * forms is shown at a time. Both POST actions issue the same cookie through SignInAdmin. They then
 * send the browser to a local return URL or to the home page through RedirectToLocal. The OpenID
 * callback checks the provider and the state GUID with the injected IAuthenticateOidc before it
 * hands over the code. The SAML callback passes the whole request to the injected SAML handler.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.Configuration.Controllers;
using WebAdmin.Configuration.Controllers.Security;
using WebAdmin.Models;
using WebAdmin.WebApi.Controllers;

namespace WebAdmin.Controllers
{
    /// <summary>
    /// Signs the administrator in to the web admin with the admin password stored in
    /// webadmin.conf; when no password is stored yet, the first visit sets it. Also ends the
    /// browser step of the OpenID and SAML sign-ins that clients start.
    /// </summary>
    [AllowAnonymous]
    public class AccountController : Controller
    {
        public AccountController(
            IAuthenticateOidc authenticateOidc,
            IAuthorizeSamlSessionCallback authorizeSamlSessionCallback)
        {
            mAuthenticateOidc = authenticateOidc;
            mAuthorizeSamlSessionCallback = authorizeSamlSessionCallback;
        }

        public IActionResult Index()
        {
            return RedirectToAction(nameof(Login));
        }

        [HttpGet]
        public IActionResult Login(string returnUrl)
        {
            // With no stored password there is nothing to check against, so the visit goes to
            // Register and keeps the return URL.
            if (!SecurityConfiguration.PasswordExists(ConfigurationFiles.GetWebAdminFilePath()))
                return RedirectToAction(nameof(Register), new { returnUrl });

            ViewData["ReturnUrl"] = returnUrl;
            return View(new LoginViewModel { RememberMe = false });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Login(LoginViewModel model, string returnUrl)
        {
            // This is set before validation so that every form this action re-renders still
            // carries the return URL.
            ViewData["ReturnUrl"] = returnUrl;

            if (!ModelState.IsValid)
                return View(model);

            // A wrong password re-renders the form with a model-level error (empty key), so the
            // error shows in the summary rather than beside a field.
            if (!SecurityConfiguration.IsValidPassword(
                    model.Password, ConfigurationFiles.GetWebAdminFilePath()))
            {
                ModelState.AddModelError(string.Empty, "Invalid password.");
                return View(model);
            }

            // The cookie is issued before the redirect, and RememberMe decides whether it outlives
            // the browser session.
            await SignInAdmin(model.RememberMe);
            return RedirectToLocal(returnUrl);
        }

        [HttpGet]
        public IActionResult Register(string returnUrl)
        {
            if (SecurityConfiguration.PasswordExists(ConfigurationFiles.GetWebAdminFilePath()))
                return RedirectToAction(nameof(Login), new { returnUrl });

            ViewData["ReturnUrl"] = returnUrl;
            return View(new RegisterViewModel { RememberMe = false });
        }

        /// <summary>
        /// Only sets the password while none is stored; afterwards the password is changed from
        /// the security page, which needs a signed-in administrator.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Register(RegisterViewModel model, string returnUrl)
        {
            string webAdminFile = ConfigurationFiles.GetWebAdminFilePath();

            // The POST repeats this check because the GET check alone would not stop a direct post
            // from overwriting a stored password through ChangePassword.
            if (SecurityConfiguration.PasswordExists(webAdminFile))
                return RedirectToAction(nameof(Login), new { returnUrl });

            ViewData["ReturnUrl"] = returnUrl;

            if (!ModelState.IsValid)
                return View(model);

            // The password is stored only after validation passes, and the new admin is signed in
            // at once without a separate login.
            SecurityConfiguration.ChangePassword(model.Password, webAdminFile);

            await SignInAdmin(model.RememberMe);
            return RedirectToLocal(returnUrl);
        }

        public async Task<IActionResult> Logout()
        {
            // This uses the same scheme as SignInAdmin, so it removes exactly that cookie.
            await HttpContext.SignOutAsync(COOKIE_SCHEME);
            return RedirectToAction(nameof(Login));
        }

        /// <summary>
        /// The identity provider redirects here with the state of the sign-in a client started and
        /// either a code or an error. The client that waits on the state picks the user up.
        /// </summary>
        public IActionResult AuthorizeSessionCallback(
            string providerName, string state, string code, string error)
        {
            // An unknown provider, a state that is not a GUID, or a GUID that is not a pending
            // sign-in gets a 400, and no state is touched.
            if (!mAuthenticateOidc.IsValidProvider(providerName))
                return BadRequest($"Unknown OpenID provider '{providerName}'.");

            if (!Guid.TryParse(state, out Guid stateGuid) ||
                !mAuthenticateOidc.IsValidState(stateGuid))
                return BadRequest("The sign-in session is not valid or has expired.");

            // A provider error or a missing code ends the pending sign-in by invalidating its
            // state, so it cannot be completed later. The page shows the provider's error text or
            // a fallback message.
            if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(code))
            {
                mAuthenticateOidc.InvalidateState(stateGuid);
                ModelState.AddModelError(string.Empty, error ?? "The provider returned no code.");
                return View(new OpenIdViewModel());
            }

            // The state and the code go to Authenticate, whose result is the User shown on the
            // page.
            return View(new OpenIdViewModel
            {
                User = mAuthenticateOidc.Authenticate(stateGuid, code)
            });
        }

        /// <summary>
        /// The antiforgery check is skipped because this post is expected from the identity
        /// provider's page, which cannot carry this site's token.
        /// </summary>
        [HttpPost]
        [IgnoreAntiforgeryToken]
        public IActionResult AuthorizeSamlSessionCallback()
        {
            ClaimsPrincipal principal = mAuthorizeSamlSessionCallback.Authorize(Request, HttpContext);

            // A null principal is the only failure signal from Authorize, and it becomes a 400.
            if (principal == null)
                return BadRequest("The sign-in session is not valid or has expired.");

            return View(new SamlViewModel { User = principal.Identity?.Name });
        }

        /// <summary>
        /// This builds a one-claim identity named after the fixed admin user under COOKIE_SCHEME,
        /// which is the scheme Logout signs out of.
        /// </summary>
        Task SignInAdmin(bool bIsPersistent)
        {
            ClaimsIdentity identity = new ClaimsIdentity(
                new List<Claim> { new Claim(ClaimTypes.Name, ADMIN_USER) }, COOKIE_SCHEME);

            return HttpContext.SignInAsync(
                COOKIE_SCHEME,
                new ClaimsPrincipal(identity),
                new AuthenticationProperties { IsPersistent = bIsPersistent });
        }

        IActionResult RedirectToLocal(string returnUrl)
        {
            // Only local URLs are followed. For example, "/DevOps/Dashboard" is followed, while an
            // absolute URL to another host, or an empty one, falls back to the home page.
            if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);

            return RedirectToAction(nameof(HomeController.Index), "Home");
        }

        readonly IAuthenticateOidc mAuthenticateOidc;
        readonly IAuthorizeSamlSessionCallback mAuthorizeSamlSessionCallback;

        const string COOKIE_SCHEME = "CodiceCookieAuthenticationScheme";
        const string ADMIN_USER = "admin";
    }
}
