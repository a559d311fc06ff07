/*
 * Serves the DevOps area pages and JSON endpoints that list mergebot types, create and edit
 * mergebot configurations, manage custom mergebot types, delete either kind, and return logs or
 * random bot names. GET form actions first ask a session helper for a draft saved earlier by the
 * AJAX Save*Session actions; a non-null draft, or an invalid request, is re-rendered with scroll
 * restoration, and otherwise a fresh model is built. POST form actions rebuild the model from the
 * bound values plus the raw form, reject display names that already exist in devops storage, and
 * either re-render the view with errors or persist the change and redirect. Every storage path and
 * user lookup uses organization id 0.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using WebAdmin.DevOps.Models;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;
using WebAdmin.DevOps.Controllers.Mergebots;
using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user and is routed under the "DevOps" area.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize]
    [Area("DevOps")]
    public class MergebotsController : Controller
    {
        /// <summary>
        /// The injected key storage supplies the user list that every model builder and session
        /// helper receives, and is also handed to SaveNew.
        /// </summary>
        public MergebotsController(
            ApiKeyStorage apiKeyStorage)
        {
            mApiKeyStorage = apiKeyStorage;
        }

        public IActionResult Index()
        {
            MergebotTypesModel model = MergebotTypesModelBuilder.BuildModel();
            return View(model);
        }

        /// <summary>
        /// Opens the creation form preselected on the first stored mergebot type, or on an empty
        /// type name when none are stored.
        /// </summary>
        public IActionResult NewMergebotConfigSession()
        {
            return RedirectToAction("NewMergebot", new { mergebotTypeName = GetDefaultMergebotName() });
        }

        public IActionResult NewMergebot(
            string mergebotTypeName)
        {
            // Binding errors are added under the empty key so they show as a summary; the action
            // still continues to build the view.
            if (!ModelState.IsValid)
            {
                ModelState.AddModelError(
                    string.Empty,
                    "Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
            }

            // The type selector data is filled before either return path, so both the
            // restored-draft view and the fresh view can render it.
            FillAvailableMergebotTypes(ViewData, mergebotTypeName);
            // A non-null result here is treated as a draft kept in the session and is shown
            // instead of a new model.
            MergebotConfigModel model = MergebotSession.PopForNew(
                HttpContext.Session,
                mApiKeyStorage.User.GetAll(NO_ORG_ID),
                mergebotTypeName);

            // An invalid request is re-rendered here even when no draft exists, in which case the
            // view gets a null model.
            if (!ModelState.IsValid || model != null)
            {
                ViewData["RestoreLastScrollPosition"] = true;
                return View(model);
            }

            model = MergebotConfigModelBuilder.BuildForCreation(
                NO_ORG_ID,
                mergebotTypeName,
                mApiKeyStorage.User.GetAll(NO_ORG_ID));

            return View(model);
        }

        [HttpPost]
        public IActionResult NewMergebot(
            string mergebotTypeName,
            MergebotConfigModel model)
        {
            // The model is rebuilt from both the bound model and the raw form dictionary before
            // any validation is done on it.
            model = MergebotConfigModelBuilder.BuildUpdatedModelForCreation(
                NO_ORG_ID,
                model,
                Request.Form.ToDictionary(),
                mApiKeyStorage.User.GetAll(NO_ORG_ID),
                mergebotTypeName);

            // On creation the name is always checked, so any stored mergebot with the same display
            // name blocks the save.
            if (MergebotConfigActions.Exists(model.DisplayName, DevopsStoragePath()))
            {
                ModelState.AddModelError(
                    nameof(MergebotConfigModel.DisplayName),
                    BuildMergebotAlreadyExistError(model));
            }

            // ViewData does not survive between requests, so the type selector must be filled
            // again before re-rendering.
            if (!ModelState.IsValid)
            {
                FillAvailableMergebotTypes(ViewData, mergebotTypeName);
                return View(model);
            }

            // Persistence happens only after both the duplicate check and model validation have
            // passed.
            MergebotConfigActions.SaveNew(
                NO_ORG_ID,
                mergebotTypeName,
                model,
                mApiKeyStorage,
                DevopsStoragePath());

            return RedirectToAction("Index", "Dashboard");
        }

        public IActionResult EditMergebot(
            string mergebotName,
            string returnUrl)
        {
            if (!ModelState.IsValid)
            {
                ModelState.AddModelError(
                    string.Empty, "Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
            }

            // Without a return URL, the Cancel/Back target defaults to the dashboard index.
            ViewData["ReturnUrl"] = returnUrl ?? Url.Action("Index", "Dashboard");
            ViewData["MergebotName"] = mergebotName;

            // Unlike PopForNew, the edit draft lookup also receives the organization id and the
            // name of the mergebot being edited.
            MergebotConfigModel model = MergebotSession.PopForEdit(
                NO_ORG_ID,
                HttpContext.Session,
                mApiKeyStorage.User.GetAll(NO_ORG_ID),
                mergebotName);

            if (!ModelState.IsValid || model != null)
            {
                ViewData["RestoreLastScrollPosition"] = true;
                return View(model);
            }

            model = MergebotConfigModelBuilder.BuildForEdition(
                NO_ORG_ID,
                mergebotName,
            mApiKeyStorage.User.GetAll(NO_ORG_ID));

            return View(model);
        }

        [HttpPost]
        public IActionResult EditMergebot(
            string mergebotName,
            MergebotConfigModel model,
            string returnUrl)
        {
            model = MergebotConfigModelBuilder.BuildUpdatedModelForEdition(
                NO_ORG_ID,
                mergebotName,
                model,
                Request.Form.ToDictionary(),
                mApiKeyStorage.User.GetAll(NO_ORG_ID));

            // A null model from the builder ends the request with 404 before any name check or
            // save is done.
            if (model == null)
            {
                return NotFound();
            }

            // The collision check runs only on a rename, so saving "Hal" under the same name never
            // clashes with itself, while renaming it to an existing "Eve" adds an error.
            if (mergebotName != model.DisplayName &&
                MergebotConfigActions.Exists(model.DisplayName, DevopsStoragePath()))
            {
                ModelState.AddModelError(
                    nameof(MergebotConfigModel.DisplayName),
                    BuildMergebotAlreadyExistError(model));
            }

            if (!ModelState.IsValid)
            {
                // Both values are set again because the POST re-render needs them and ViewData is
                // per request.
                ViewData["ReturnUrl"] = returnUrl;
                ViewData["MergebotName"] = mergebotName;
                return View(model);
            }

            // The existing entry is saved under its original name, while the model carries the
            // possibly new display name.
            MergebotConfigActions.SaveExisting(
                NO_ORG_ID, mergebotName, model, DevopsStoragePath());

            // Only local URLs are followed; a null, empty or external returnUrl falls back to the
            // dashboard.
            if (!Url.IsLocalUrl(returnUrl))
            {
                returnUrl = Url.Action("Index", "Dashboard");
            }

            return Redirect(returnUrl);
        }

        public IActionResult AddCustomMergebotType()
        {
            return View();
        }

        [HttpPost]
        public IActionResult AddCustomMergebotType(
            CustomMergebotTypeModel model)
        {
            // The type name check runs on every creation, and the error is keyed to the
            // DisplayName field.
            if (MergebotTypesModelBuilder.Exists(model.DisplayName, DevopsStoragePath()))
            {
                ModelState.AddModelError(
                    "DisplayName",
                    BuildMergebotTypeAlreadyExistError(model));
            }

            if (!ModelState.IsValid)
            {
                return View(model);
            }

            // After the type is created, the browser goes back to the type list.
            MergebotTypesModelBuilder.Create(model, DevopsStoragePath());
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Called by script while the creation form is open; the JSON Result flag tells the caller
        /// whether the draft was stored in the session.
        /// </summary>
        [HttpPost]
        public IActionResult SaveNewMergebotSession(
            MergebotConfigModel model)
        {
            if (!ModelState.IsValid)
            {
                ModelState.AddModelError(
                    string.Empty, "Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));

                return new JsonResult(new { Result = false });
            }

            // The raw form is passed with the bound model so the session helper can keep values
            // the binder may not map.
            MergebotSession.Set(HttpContext.Session, model, Request.Form);
            return new JsonResult(new { Result = true });
        }

        [HttpPost]
        public IActionResult SaveEditMergebotSession(
            MergebotConfigModel model)
        {
            if (!ModelState.IsValid)
            {
                ModelState.AddModelError(
                    string.Empty, "Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));

                return new JsonResult(new { Result = false });
            }

            // Uses the same session helper as the creation draft; which draft the edit page later
            // restores depends on PopForEdit.
            MergebotSession.Set(HttpContext.Session, model, Request.Form);
            return new JsonResult(new { Result = true });
        }

        public IActionResult GetRandomBotName()
        {
            try
            {
                // Next(Count) returns 0 to Count-1, so the index is always within the list; with
                // its 38 entries the index is 0 to 37.
                string botName = mBotNames[mRandom.Next(mBotNames.Count)];
                return new JsonResult(new { Result = true, BotName = botName });
            }
            catch (Exception ex)
            {
                // Any failure is reported to the caller as Result false with the exception message
                // instead of an error status.
                return new JsonResult(new { Result = false, ex.Message });
            }
        }

        public IActionResult EditCustomMergebotType(
            string mergebotTypeName)
        {
            if (!ModelState.IsValid)
            {
                ModelState.AddModelError(
                    string.Empty, "Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
            }

            // Running configurations and the log are loaded before the draft check so both render
            // paths have them.
            ViewData["RunningConfigurations"] =
                MergebotTypesModelBuilder.GetRunningConfigurations(mergebotTypeName, DevopsStoragePath());
            ViewData["Log"] = MergebotTypesModelBuilder.GetLog(mergebotTypeName);

            // The custom type draft is read from the session without passing the type name.
            CustomMergebotTypeModel model = CustomMergebotTypeSession.Pop(HttpContext.Session);

            if (!ModelState.IsValid || model != null)
            {
                ViewData["RestoreLastScrollPosition"] = true;
                return View(model);
            }

            model = MergebotTypesModelBuilder.Find(
                mergebotTypeName, DevopsStoragePath());
            return View(model);
        }

        [HttpPost]
        public IActionResult EditCustomMergebotType(
            string mergebotTypeName,
            CustomMergebotTypeModel model,
            EditCommand command)
        {
            // As with mergebots, the duplicate check applies only when the display name differs
            // from the current type name.
            if (mergebotTypeName != model.DisplayName &&
                MergebotTypesModelBuilder.Exists(model.DisplayName, DevopsStoragePath()))
            {
                ModelState.AddModelError(
                    nameof(model.DisplayName),
                    BuildMergebotTypeAlreadyExistError(model));
            }

            if (!ModelState.IsValid)
            {
                return View(model);
            }

            // Edit receives only the model, so the stored type is chosen from its contents rather
            // than from mergebotTypeName.
            MergebotTypesModelBuilder.Edit(model, DevopsStoragePath());

            // ApplyAndRestart restarts running mergebots of this type by its Name, not its
            // DisplayName, and stays on the edit page; any other command returns to the list.
            if (command == EditCommand.ApplyAndRestart)
            {
                RestartRunningMergebots.Restart(model.Name);
                return RedirectToAction("EditCustomMergebotType",
                    new { MergebotTypeName = model.Name });
            }

            return RedirectToAction("Index");
        }

        [HttpPost]
        public IActionResult DeleteCustomMergebotType(
            string mergebotTypeName)
        {
            // Deletion happens only for a valid request; either way the browser is redirected to
            // the type list.
            if (ModelState.IsValid)
            {
                DeleteMergebotTypeOperation.Delete(mergebotTypeName, DevopsStoragePath());
            }
            else
            {
                ModelState.AddModelError(
                    string.Empty, "Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
            }

            return RedirectToAction("Index");
        }

        [HttpPost]
        public IActionResult DeleteMergebot(
            string mergebotName)
        {
            // Deletion happens only for a valid request, and the browser is redirected to the
            // dashboard in both cases.
            if (ModelState.IsValid)
            {
                DeleteMergebotOperation.Delete(mergebotName, DevopsStoragePath());
            }
            else
            {
                ModelState.AddModelError(
                    string.Empty, "Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
            }

            return RedirectToAction("Index", "Dashboard");
        }

        [HttpPost]
        public IActionResult SaveEditCustomMergebotType(
            CustomMergebotTypeModel model)
        {
            // An invalid request returns Result false with the error text instead of storing a
            // draft.
            if (!ModelState.IsValid)
            {
                return BuildInvalidRequestJsonResult(ModelState);
            }

            CustomMergebotTypeSession.Set(HttpContext.Session, model);
            return new JsonResult(new { Result = true });
        }

        /// <summary>
        /// Exceptions from reading the log become Result false with the message, so the caller
        /// never receives an error status from this endpoint.
        /// </summary>
        [HttpGet]
        public IActionResult GetLog(
            string mergebotName)
        {
            if (!ModelState.IsValid)
            {
                return BuildInvalidRequestJsonResult(ModelState);
            }

            try
            {
                // The log is looked up through the type builder using the name passed in as
                // mergebotName.
                string log =
                    MergebotTypesModelBuilder.GetLog(mergebotName);

                return new JsonResult(new { Result = true, Log = log });
            }
            catch (Exception ex)
            {
                return new JsonResult(new { Result = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Returns the name of the first stored definition, or an empty string when the storage
        /// returns null or an empty list.
        /// </summary>
        static string GetDefaultMergebotName()
        {
            List<PlugDefinition> mergebots =
                MergebotDefinitionStorage.LoadAllMergebots(DevopsStoragePath());

            if (mergebots == null || mergebots.Count == 0)
            {
                return string.Empty;
            }

            return mergebots[0].Name;
        }

        /// <summary>
        /// Combines the server's devops storage root with the folder of organization 0; every
        /// storage call in this controller goes through here.
        /// </summary>
        static string DevopsStoragePath()
        {
            string storagePath = Codice.CM.Server.Devops.DevopsStoragePath.Get();
            return DevopsOrganizationPath.Get(NO_ORG_ID, storagePath);
        }

        /// <summary>
        /// Fills two parallel lists whose entries at the same index pair a type name with its
        /// display name, plus the selected type's name and description.
        /// </summary>
        static void FillAvailableMergebotTypes(
            IDictionary<string, object> viewData,
            string selectedMergebotTypeName)
        {
            List<PlugDefinition> availableMergebotDefinitions =
                MergebotDefinitionStorage.LoadAllMergebots(DevopsStoragePath())
                    ?? new List<PlugDefinition>();

            List<string> mergebotTypeNames = new List<string>();
            List<string> mergebotTypeDisplayNames = new List<string>();
            foreach (PlugDefinition mergebotDefinition in availableMergebotDefinitions)
            {
                mergebotTypeNames.Add(mergebotDefinition.Name);
                mergebotTypeDisplayNames.Add(mergebotDefinition.DisplayName);
            }

            PlugDefinition selectedMergebotDefinition =
                FindPlugDefinition.Find(selectedMergebotTypeName, availableMergebotDefinitions);

            // An unknown or empty selected name falls back to the first definition; with types "a"
            // and "b" and a selection of "x", "a" is selected.
            if (selectedMergebotDefinition == null && availableMergebotDefinitions.Count > 0)
            {
                selectedMergebotDefinition = availableMergebotDefinitions[0];
            }

            viewData["AvailableMergebotTypeNames"] = mergebotTypeNames;
            viewData["AvailableMergebotTypeDisplayNames"] = mergebotTypeDisplayNames;
            // When no definitions exist, the selected name and description are empty strings
            // rather than null.
            viewData["SelectedMergebotTypeName"] = selectedMergebotDefinition?.Name ?? string.Empty;
            viewData["SelectedMergebotTypeDescription"] =
                selectedMergebotDefinition?.Description ?? string.Empty;
        }

        static string BuildMergebotAlreadyExistError(
            MergebotConfigModel model)
        {
            return string.Format(
                "A mergebot called {0} already exists. Choose another name.", model.DisplayName);
        }

        static string BuildMergebotTypeAlreadyExistError(
            CustomMergebotTypeModel model)
        {
            return string.Format(
                "A mergebot type called {0} already exists. Choose another name.", model.DisplayName);
        }

        /// <summary>
        /// Records the error under the empty key prefixed with "Invalid request: ", but the JSON
        /// carries only the unprefixed message.
        /// </summary>
        static JsonResult BuildInvalidRequestJsonResult(
            Microsoft.AspNetCore.Mvc.ModelBinding.ModelStateDictionary modelState)
        {
            string error = Errors.GetErrorMessageFromModel(modelState);
            modelState.AddModelError(
                string.Empty, "Invalid request: " + error);

            return new JsonResult(new { Result = false, Error = error });
        }

        readonly ApiKeyStorage mApiKeyStorage;
        /// <summary>
        /// Each controller instance has its own generator, seeded from the tick count at
        /// construction.
        /// </summary>
        readonly Random mRandom = new Random(Environment.TickCount);

        /// <summary>
        /// Organization id used for every storage path, user lookup and model build in this
        /// controller.
        /// </summary>
        const uint NO_ORG_ID = 0;
        /// <summary>
        /// Pool of names that GetRandomBotName picks from.
        /// </summary>
        static readonly List<string> mBotNames = new List<string>
        {
            "Hal", "Ultron", "Mazinger", "Wall-e", "Shrimp", "Max", "Gearz", "Kitt", "Edi",
            "Eve", "Harlie", "Uyox", "Sam", "Plier", "Ben", "Herbie", "Combot", "Crowby", "K-9",
            "Twobit", "Plexi", "Spud", "Rusty", "Spark", "Cybel", "Corius", "Screwie", "Tera",
            "Ed-209", "Johnny 5", "Robbie", "Optimus Prime", "Roomba", "Terminator", "R2D2",
            "Bender", "Tars", "Case"
        };
    }
}
