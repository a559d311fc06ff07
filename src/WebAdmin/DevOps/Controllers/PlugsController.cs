/*
 * MVC controller for the DevOps area that serves pages and JSON endpoints for plug configurations
 * and custom plug types, with the class marked [Authorize]. On post, the create and edit actions
 * merge the raw form fields into the model through PlugConfigModelBuilder and reject a duplicate
 * display name. They save through PlugConfigActions, write the plug name back into a stored
 * mergebot form through SessionUpdater, and redirect to a local return URL or the dashboard.
 * Custom plug types go through PlugTypesModelBuilder; an unsaved edit can be parked in session and
 * restored once by the next edit page load. Deletions report failures to the next page through
 * TempData["ErrorMessage"]. Organization id 0 is passed wherever one is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

using Codice.CM.Server.Devops;

using WebAdmin.DevOps.Models;
using WebAdmin.DevOps.Controllers.Plugs;
using WebAdmin.DevOps.Controllers.Mergebots;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;

namespace WebAdmin.DevOps.Controllers
{
    [Area("DevOps")]
    [Authorize]
    public class PlugsController : Controller
    {
        /// <summary>
        /// The injected key storage is used to generate a fresh API key for new plugs and is handed
        /// to the save calls.
        /// </summary>
        public PlugsController(ApiKeyStorage storage)
        {
            mApiKeyStorage = storage;
        }

        public IActionResult Index()
        {
            PlugTypesModel model = PlugTypesModelBuilder.BuildModel();

            // TempData holds the message left by DeleteCustomPlugType across its redirect. Copying
            // it to ViewData lets this view show it.
            if (TempData.ContainsKey("ErrorMessage"))
            {
                ViewData["ErrorMessage"] = TempData["ErrorMessage"];
            }

            return View(model);
        }

        /// <summary>
        /// A binding error does not stop the page from rendering; it is only added to the summary.
        /// plugType narrows the types offered, and each render generates a new API key.
        /// </summary>
        public IActionResult NewPlug(
            string plugTypeName,
            PlugType? plugType,
            string returnUrl,
            string formField)
        {
            if (!ModelState.IsValid)
            {
                ModelState.AddModelError(
                    "", WebApi.Controllers.Errors.GetErrorMessageFromModel(ModelState));
            }

            FillAvailablePlugTypes(ViewData, plugTypeName, plugType);
            FillReturnUrl(returnUrl);
            FillFormField(formField);

            return View(PlugConfigModelBuilder.BuildForCreation(
                plugTypeName, plugType, WebApi.Controllers.Authentication.GenerateApiKey.Generate(0, mApiKeyStorage)));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult NewPlug(
            string plugTypeName,
            PlugType? plugType,
            PlugConfigModel model,
            string returnUrl,
            string formField)
        {
            // All posted fields are passed as a dictionary, including ones the model does not
            // bind, so the builder can pick up fields that are specific to the plug type. A null
            // result becomes 404.
            model = PlugConfigModelBuilder.BuildUpdatedModelForCreation(
                model, Request.Form.ToDictionary(), plugTypeName, plugType);

            if (model == null)
                return NotFound();

            if (PlugConfigActions.Exists(model.DisplayName, DevopsStoragePath.Get()))
            {
                ModelState.AddModelError(
                    "DisplayName", BuildPlugAlreadyExistError(model));
            }

            // ViewData does not survive the post, so the type list, return URL and form field are
            // rebuilt before the form is shown again.
            if (!ModelState.IsValid)
            {
                FillAvailablePlugTypes(ViewData, plugTypeName, plugType);
                FillReturnUrl(returnUrl);
                FillFormField(formField);
                return View(model);
            }

            PlugConfigActions.SaveNew(0, plugTypeName, model, mApiKeyStorage, DevopsStoragePath.Get());

            // formField names the field of the mergebot form that opened this page; it is set to
            // the new plug's name if that form is stored in session.
            SessionUpdater.UpdateMergebotConfigSession(this, formField, model.DisplayName);

            // Only local URLs are followed; any other value, including null, sends the user to the
            // dashboard instead.
            if (!Url.IsLocalUrl(returnUrl))
            {
                returnUrl = Url.Action("Index", "Dashboard");
            }

            return Redirect(returnUrl);
        }

        public IActionResult EditPlug(
            string plugName,
            string returnUrl,
            string formField)
        {
            if (!ModelState.IsValid)
            {
                ModelState.AddModelError(
                    "", WebApi.Controllers.Errors.GetErrorMessageFromModel(ModelState));
            }

            FillReturnUrl(returnUrl);
            FillPlugName(plugName);
            FillFormField(formField);

            // Without a plug name, the view gets an empty model with StartAutomatically off rather
            // than one loaded from storage.
            return View(plugName == null
                ? new PlugConfigModel { StartAutomatically = false }
                : PlugConfigModelBuilder.BuildForEdition(plugName));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult EditPlug(
            string plugName,
            PlugConfigModel model,
            string returnUrl,
            string formField)
        {
            model = PlugConfigModelBuilder.BuildUpdatedModelForEdition(
                plugName, model, Request.Form.ToDictionary());

            if (model == null)
                return NotFound();

            // The duplicate check runs only on a rename, so keeping the current name does not
            // collide with the plug itself.
            if (plugName != model.DisplayName &&
                PlugConfigActions.Exists(model.DisplayName, DevopsStoragePath.Get()))
            {
                ModelState.AddModelError(
                    "DisplayName", BuildPlugAlreadyExistError(model));
            }

            if (!ModelState.IsValid)
            {
                FillReturnUrl(returnUrl);
                FillPlugName(plugName);
                FillFormField(formField);
                return View(model);
            }

            // The old name and the model with a possibly new DisplayName are both passed, so the
            // save can locate the existing plug.
            PlugConfigActions.SaveExisting(0, plugName, model, mApiKeyStorage, DevopsStoragePath.Get());

            SessionUpdater.UpdateMergebotConfigSession(this, formField, model.DisplayName);

            if (!Url.IsLocalUrl(returnUrl))
            {
                returnUrl = Url.Action("Index", "Dashboard");
            }

            return Redirect(returnUrl);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult CheckPlugConnectionForCreation(
            string plugTypeName, PlugConfigModel model)
        {
            // Errors come back as JSON with success false and a message, not as an HTTP error
            // status, so the page script can show them.
            if (!ModelState.IsValid)
            {
                string errorMessage = WebApi.Controllers.Errors.GetErrorMessageFromModel(ModelState);
                ModelState.AddModelError("", "Invalid request: " + errorMessage);
                return Json(new { success = false, message = errorMessage });
            }

            PlugConfigModel newModel = PlugConfigModelBuilder.BuildUpdatedModelForCreation(
                model, Request.Form.ToDictionary(), plugTypeName, null);

            try
            {
                CheckPlugConnection(model.DisplayName);
                return Json(new { success = true });
            }
            catch (Exception e)
            {
                return Json(new { success = false, message = e.Message });
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult CheckPlugConnectionForEdition(
            string plugName, PlugConfigModel model)
        {
            if (!ModelState.IsValid)
            {
                string errorMessage = WebApi.Controllers.Errors.GetErrorMessageFromModel(ModelState);
                ModelState.AddModelError("", "Invalid request: " + errorMessage);
                return Json(new { success = false, message = errorMessage });
            }

            PlugConfigModel newModel = PlugConfigModelBuilder.BuildUpdatedModelForEdition(
                plugName, model, Request.Form.ToDictionary());

            try
            {
                CheckPlugConnection(model.DisplayName);
                return Json(new { success = true });
            }
            catch (Exception e)
            {
                return Json(new { success = false, message = e.Message });
            }
        }

        /// <summary>
        /// Each call generates a new key. A failure is reported in the JSON body with success
        /// false.
        /// </summary>
        [HttpPost]
        public IActionResult NewAPIKey()
        {
            try
            {
                string key = WebApi.Controllers.Authentication.GenerateApiKey.Generate(0, mApiKeyStorage);
                return new JsonResult(new { success = true, key = key });
            }
            catch (Exception e)
            {
                return new JsonResult(new { success = false, message = e.Message });
            }
        }

        /// <summary>
        /// Simulated check that passes only when the name contains "ok" (ordinal, case-sensitive).
        /// "ok-jira" passes, while "OK" or a null name throws, and the calling action turns the
        /// exception into JSON.
        /// </summary>
        private static void CheckPlugConnection(string plugName)
        {
            if (plugName != null && plugName.Contains("ok"))
            {
                return;
            }

            throw new Exception(
                "This is an unsuccesful check connection simulation. " +
                "To simulate a successful test connection, use a plug name that contains " +
                "the word 'ok'.");
        }

        /// <summary>
        /// Parks the posted edit in session without saving it; the next GET of EditCustomPlugType
        /// pops it and shows it again.
        /// </summary>
        [HttpPost]
        public IActionResult SaveEditCustomPlugType(CustomPlugTypeModel model)
        {
            if (!ModelState.IsValid)
            {
                ModelState.AddModelError(
                    "", "Invalid request: " + WebApi.Controllers.Errors.GetErrorMessageFromModel(ModelState));
                // The model errors are not sent back; the caller only learns success false.
                return new JsonResult(new { success = false });
            }

            CustomPlugTypeSession.Set(HttpContext.Session, model);
            return new JsonResult(new { success = true });
        }

        public IActionResult AddCustomPlugType()
        {
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult AddCustomPlugType(CustomPlugTypeModel model)
        {
            // Display names of plug types must be unique; the existing-type check uses the same
            // name the user typed.
            if (PlugTypesModelBuilder.Exists(model.DisplayName, DevopsStoragePath.Get()))
            {
                ModelState.AddModelError(
                    "DisplayName", BuildPlugTypeAlreadyExistError(model));
            }

            if (!ModelState.IsValid)
            {
                return View(model);
            }

            PlugTypesModelBuilder.Create(model, DevopsStoragePath.Get());
            return RedirectToAction("Index");
        }

        public IActionResult EditCustomPlugType(string plugTypeName)
        {
            if (!ModelState.IsValid)
            {
                ModelState.AddModelError("", "Invalid request: " + WebApi.Controllers.Errors.GetErrorMessageFromModel(ModelState));
                return this.BadRequest();
            }

            // The running configurations and the log are loaded before deciding where the model
            // comes from, so both views get them.
            ViewData["RunningConfigurations"] =
                PlugTypesModelBuilder.GetRunningConfigurations(plugTypeName, DevopsStoragePath.Get());
            ViewData["Log"] = PlugTypesModelBuilder.GetLog(plugTypeName);

            // A model parked by SaveEditCustomPlugType takes precedence over storage. Pop removes
            // it, so only the first reload restores it, and the view is asked to restore the
            // scroll position.
            CustomPlugTypeModel model = CustomPlugTypeSession.Pop(this.HttpContext.Session);

            if (model != null)
            {
                ViewData["RestoreLastScrollPosition"] = true;
                return View(model);
            }

            model = PlugTypesModelBuilder.Find(plugTypeName, DevopsStoragePath.Get());

            if (model == null)
            {
                return NotFound();
            }

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult EditCustomPlugType(string plugTypeName, CustomPlugTypeModel model, EditCommand command)
        {
            // As with plugs, the uniqueness check applies only when the display name changed.
            if (plugTypeName != model.DisplayName &&
                PlugTypesModelBuilder.Exists(model.DisplayName, DevopsStoragePath.Get()))
            {
                ModelState.AddModelError(
                    "DisplayName", BuildPlugTypeAlreadyExistError(model));
            }

            if (!ModelState.IsValid)
            {
                return View(model);
            }

            PlugTypesModelBuilder.Edit(model, DevopsStoragePath.Get());

            // ApplyAndRestart restarts the running plugs of this type and returns to the same edit
            // page under model.Name; any other command goes back to the list.
            if (command == EditCommand.ApplyAndRestart)
            {
                RestartRunningPlugs.Restart(0, model.Name);
                return RedirectToAction("EditCustomPlugType", new { plugTypeName = model.Name });
            }

            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult DeleteCustomPlugType(string plugTypeName)
        {
            if (!ModelState.IsValid)
            {
                TempData["ErrorMessage"] = WebApi.Controllers.Errors.GetErrorMessageFromModel(ModelState);
                return RedirectToAction("Index");
            }

            // The delete throws when a mergebot still uses a configuration of this type. The
            // message reaches Index through TempData, and nothing is deleted.
            try
            {
                DeletePlugTypeOperation.Delete(0, plugTypeName, DevopsStoragePath.Get());
            }
            catch (Exception e)
            {
                TempData["ErrorMessage"] = e.Message;
            }

            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult DeletePlug(string plugName)
        {
            if (!ModelState.IsValid)
            {
                TempData["ErrorMessage"] = WebApi.Controllers.Errors.GetErrorMessageFromModel(ModelState);
                return RedirectToAction("Index", "Dashboard");
            }

            // A plug still in use makes the delete throw. Its message is left in TempData and the
            // user is sent to the dashboard.
            try
            {
                DeletePlugOperation.Delete(0, plugName, DevopsStoragePath.Get());
            }
            catch (Exception e)
            {
                TempData["ErrorMessage"] = e.Message;
            }

            return RedirectToAction("Index", "Dashboard");
        }

        [HttpGet]
        public IActionResult GetLog(string plugName)
        {
            if (!ModelState.IsValid)
            {
                string errorMessage = WebApi.Controllers.Errors.GetErrorMessageFromModel(ModelState);
                ModelState.AddModelError("", "Invalid request: " + errorMessage);
                return new JsonResult(new { success = false, message = errorMessage });
            }

            try
            {
                // A failure while reading the log is returned as JSON with success false instead
                // of an error status.
                return new JsonResult(
                    new { success = true, log = PlugTypesModelBuilder.GetLog(plugName) });
            }
            catch (Exception e)
            {
                return new JsonResult(new { success = false, message = e.Message });
            }
        }

        /// <summary>
        /// The Creator will always return a plug definition list.
        /// The Checker model doesn't have any plug definition selected if the mergebot
        /// doesn't have any plug of the type configured, that's why it needs special
        /// treatment.
        /// </summary>
        private void FillAvailablePlugTypes(
            ViewDataDictionary viewData, string selectedPlugTypeName, PlugType? plugType)
        {
            List<PlugDefinition> plugDefinitions =
                PlugConfigModelBuilder.LoadPlugTypes(DevopsStoragePath.Get(), plugType);

            List<string> plugTypeNames = new List<string>();
            List<string> plugTypeDisplayNames = new List<string>();

            foreach (PlugDefinition plugDefinition in plugDefinitions)
            {
                plugTypeNames.Add(plugDefinition.Name);
                plugTypeDisplayNames.Add(plugDefinition.DisplayName);
            }

            // Find may return null when no definition matches the requested name, which happens on
            // first configuration.
            PlugDefinition selectedPlugDefinition = FindPlugDefinition.Find(
                selectedPlugTypeName, plugDefinitions);

            /*
             * If it's null, we're configuring the mergebot the first time
             * and we need to select some plug type by default
             */
            if (selectedPlugDefinition == null)
            {
                // The first available type becomes the default. With no definitions this indexer
                // throws ArgumentOutOfRangeException.
                selectedPlugDefinition = plugDefinitions[0];
            }

            // The two lists are parallel: index i of the names matches index i of the display
            // names.
            viewData["AvailablePlugTypeNames"] = plugTypeNames;
            viewData["AvailablePlugTypeDisplayNames"] = plugTypeDisplayNames;
            viewData["SelectedPlugTypeName"] = selectedPlugDefinition.Name;

            ViewData["PlugTypeFilter"] = plugType;
        }

        void FillReturnUrl(string returnUrl)
        {
            // A missing return URL falls back to the dashboard, so the view always has a target.
            ViewData["ReturnUrl"] = returnUrl ?? Url.Action("Index", "Dashboard");
        }

        void FillFormField(string formField)
        {
            // An empty string stands for "no mergebot field", which keeps the view from getting
            // null.
            ViewData["FormField"] = formField ?? string.Empty;
        }

        void FillPlugName(string plugName)
        {
            ViewData["PlugName"] = plugName;
        }

        static string BuildPlugAlreadyExistError(PlugConfigModel model)
        {
            return string.Format("A plug called {0} already exists. " +
                "Choose another name.", model.DisplayName);
        }

        static string BuildPlugTypeAlreadyExistError(CustomPlugTypeModel model)
        {
            return string.Format("A plug type called {0} already exists. " +
                "Choose another name.", model.DisplayName);
        }

        readonly ApiKeyStorage mApiKeyStorage;
    }
}
