/*
 * Serves the advanced server settings page through Y.AdvancedConfiguration. Index loads the
 * settings and Save writes a posted form back, both using the path from
 * ConfigurationFiles.GetServerConfFilePath, so reads and writes target one file.
 * RenderTriggerVariable returns one blank trigger-variable row as a partial view.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

using WebAdmin.Configuration.Models;
using WebAdmin.WebApi.Controllers;
using Y = WebAdmin.Configuration.Controllers.Advanced;
using WebAdmin.Configuration.Helpers;

namespace WebAdmin.Configuration.Controllers
{
    [Area("Configuration")]
    [Authorize]
    public class AdvancedController : Controller
    {
        public IActionResult Index()
        {
            return View(Y.AdvancedConfiguration.Load(ConfigurationFiles.GetServerConfFilePath()));
        }

        /// <summary>
        /// The id and the property name reach the partial through ViewData so it can build its
        /// field names. An invalid ModelState only records an error, and the partial is still
        /// returned.
        /// </summary>
        public IActionResult RenderTriggerVariable(int id)
        {
            if (!ModelState.IsValid)
                ModelState.AddModelError("", "Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));

            ViewData[ID_ACTTION_KEY] = id;
            ViewData[PROPERTY_NAME_ACTION_KEY] = TRIGGER_VARIABLES_ACTION_KEY;
            return PartialView(TRIGGER_VARIABLE_PATH_RELATIVE_TO_AREA, new TriggerVariableModel());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Save(AdvancedConfigurationModel model)
        {
            // CleanModel runs before any check, so the model that is redisplayed, validated and
            // saved is the cleaned one.
            Y.AdvancedConfiguration.CleanModel(model);

            if (!ModelState.IsValid)
                return View(INDEX_ACTION, model);

            string errorMessage;
            if (!Y.AdvancedConfiguration.Validate(model, out errorMessage))
            {
                // The empty key makes this a form-level message instead of one attached to a
                // field.
                ModelState.AddModelError("", errorMessage);
                return View(INDEX_ACTION, model);
            }

            Y.AdvancedConfiguration.Save(model, ConfigurationFiles.GetServerConfFilePath());

            // Redirecting after a save means a browser refresh reloads Index instead of posting
            // the form again.
            return RedirectToAction(nameof(Index), new { });
        }

        const string INDEX_ACTION = "Index";
        const string ID_ACTTION_KEY = "id";
        const string PROPERTY_NAME_ACTION_KEY = "propertyName";
        const string TRIGGER_VARIABLES_ACTION_KEY = "TriggerVariables";
        const string TRIGGER_VARIABLE_PATH_RELATIVE_TO_AREA = "_TriggerVariablePartial";
    }
}
