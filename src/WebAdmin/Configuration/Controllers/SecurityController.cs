/*
 * Serves the security page for signed-in users. Index shows the admin password and the server
 * owner, ChangePassword stores a posted password, and ResetAdmin resets the owner. Both posts
 * require an antiforgery token and redirect to Index with updated set.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.Configuration.Controllers.Security;
using WebAdmin.Configuration.Models;
using Codice.CM.Common;

namespace WebAdmin.Configuration.Controllers
{
    [Microsoft.AspNetCore.Authorization.Authorize]
    [Area("Configuration")]
    public class SecurityController : Controller
    {
        public IActionResult Index()
        {
            // Organization id 0 is used here and in ResetAdmin.
            SecurityConfigurationModel securityConfiguration = Security.SecurityConfiguration.Load(
                0,
                ConfigurationFiles.GetWebAdminFilePath());

            return View(securityConfiguration);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult ChangePassword(SecurityConfigurationModel model)
        {
            // An invalid post redisplays the form and leaves the stored password untouched.
            if (!ModelState.IsValid)
                return View("Index", model);

            Security.SecurityConfiguration.ChangePassword(model.Password, ConfigurationFiles.GetWebAdminFilePath());

            return RedirectToAction("Index", new { updated = true });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult ResetAdmin()
        {
            Security.SecurityConfiguration.ResetServerAdmin(0);
            return RedirectToAction("Index", new { updated = true });
        }
    }
}
