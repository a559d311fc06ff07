/*
 * Serves the audit settings page through Y.AuditConfiguration, using the server configuration file
 * path for both loading and saving. Save redisplays the form on binding errors or on a failed
 * custom check; otherwise it writes the model and redirects.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.Configuration.Models;
using WebAdmin.WebApi.Controllers;
using Y = WebAdmin.Configuration.Controllers.Audit;
using WebAdmin.Configuration.Helpers;

namespace WebAdmin.Configuration.Controllers
{
    [Area("Configuration")]
    [Authorize]
    public class AuditController : Controller
    {
        public IActionResult Index()
        {
            return View(Y.AuditConfiguration.Load(ConfigurationFiles.GetServerConfFilePath()));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Save(AuditConfigurationModel model)
        {
            if (!ModelState.IsValid)
                return View(INDEX_ACTION, model);

            string errorMessage;
            if (!Y.AuditConfiguration.Validate(model, out errorMessage))
            {
                // Custom errors go under the empty key, so they appear as a form-level message.
                ModelState.AddModelError("", errorMessage);
                return View(INDEX_ACTION, model);
            }

            Y.AuditConfiguration.Save(model, ConfigurationFiles.GetServerConfFilePath());

            // Redirecting after saving keeps a page refresh from reposting the form.
            return RedirectToAction(nameof(Index), new { });
        }

        const string INDEX_ACTION = "Index";
    }
}
