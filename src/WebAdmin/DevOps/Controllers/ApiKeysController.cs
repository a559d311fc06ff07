/*
 * MVC pages and JSON endpoints over ApiKeyStorage, with every call made for NO_ORG_ID. Connection
 * keys are stored and returned as given. User keys keep the user's SEID data in storage, and
 * ISeidNameResolver turns that data into a user name whenever keys are read. Creating or editing a
 * user key goes through TryWriteUserApiKey, which resolves the typed name back to a SEID and
 * refuses unknown users; on failure the form is re-rendered with the model errors. GenerateApiKey
 * proposes new keys before anything is saved.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;

using WebAdmin.WebApi.Controllers.Authentication;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Models;

namespace WebAdmin.DevOps.Controllers
{
    /// <summary>
    /// Manages the API keys of organization 0. A user key lets a plug or mergebot act as the user
    /// it belongs to; a connection key lets a plug or mergebot connect to the server.
    /// </summary>
    [Area("DevOps")]
    [Authorize]
    public class ApiKeysController : Controller
    {
        public ApiKeysController(ApiKeyStorage storage, ISeidNameResolver seidNameResolver)
        {
            mApiKeyStorage = storage;
            mSeidNameResolver = seidNameResolver;
        }

        public IActionResult Index()
        {
            return View(GetUserApiKeysWithNames());
        }

        public IActionResult GenerateApiKeyId()
        {
            // This returns a fresh key as JSON and stores nothing; a key is saved only when a
            // create action posts it.
            return Json(GenerateApiKey.Generate(NO_ORG_ID, mApiKeyStorage));
        }

        public IActionResult GetAllConnApiKey()
        {
            return Json(mApiKeyStorage.Conn.GetAll(NO_ORG_ID));
        }

        public IActionResult GetConnApiKey(string apiKey)
        {
            // A key that is not in storage comes back as null and is answered with 404.
            ConnApiKey result = mApiKeyStorage.Conn.Get(NO_ORG_ID, apiKey);

            if (result == null)
                return NotFound();

            return Json(result);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult CreateConnApiKey(string apiKey)
        {
            mApiKeyStorage.Conn.Write(NO_ORG_ID, apiKey);
            return Ok();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult DeleteConnApiKey(string apiKey)
        {
            mApiKeyStorage.Conn.Delete(NO_ORG_ID, apiKey);
            return Ok();
        }

        public IActionResult GetAllUserApiKey()
        {
            return Json(GetUserApiKeysWithNames());
        }

        public IActionResult GetUserApiKey(string apiKey)
        {
            UserApiKey result = mApiKeyStorage.User.Get(NO_ORG_ID, apiKey);

            if (result == null)
                return NotFound();

            // Storage holds SEID data in User, and it is replaced by the readable name before the
            // key is returned.
            result.User = ResolveName(result.User);
            return Json(result);
        }

        [HttpGet]
        public IActionResult NewUserApiKey()
        {
            // The form starts with a generated key, and CreateUserApiKey stores whatever key the
            // post carries.
            return View(new UserApiKey
            {
                Key = GenerateApiKey.Generate(NO_ORG_ID, mApiKeyStorage)
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult CreateUserApiKey(UserApiKey model)
        {
            // On failure the NewUserApiKey view is named explicitly because this action has a
            // different name, and the view shows the model errors.
            if (!TryWriteUserApiKey(model))
                return View(nameof(NewUserApiKey), model);

            return RedirectToAction(nameof(Index));
        }

        [HttpGet]
        public IActionResult EditUserApiKey(string apiKey)
        {
            UserApiKey result = mApiKeyStorage.User.Get(NO_ORG_ID, apiKey);

            if (result == null)
                return NotFound();

            result.User = ResolveName(result.User);
            return View(result);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult EditUserApiKey(UserApiKey model)
        {
            // Only a key already stored can be edited; any other key gets 404 before anything is
            // validated or written.
            if (!mApiKeyStorage.User.Exists(NO_ORG_ID, model.Key))
                return NotFound();

            if (!TryWriteUserApiKey(model))
                return View(model);

            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult DeleteUserApiKey(string apiKey)
        {
            mApiKeyStorage.User.Delete(NO_ORG_ID, apiKey);
            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// The key is stored with the SEID of the user it belongs to, which is what the server
        /// authenticates a request carrying the key as.
        /// </summary>
        bool TryWriteUserApiKey(UserApiKey model)
        {
            if (!ModelState.IsValid)
                return false;

            // The typed name is resolved back to a SEID with an empty organization string. A null
            // result means no such user, and the error is attached to the User field.
            SEID user = mSeidNameResolver.ResolveSeidFromName(string.Empty, model.User);

            if (user == null)
            {
                ModelState.AddModelError(
                    nameof(UserApiKey.User), string.Format("The user '{0}' does not exist.", model.User));
                return false;
            }

            // Only user.Data is stored. It is the same string that ResolveName later wraps in a
            // new SEID to get the name back.
            mApiKeyStorage.User.Write(NO_ORG_ID, model.Key, model.Description, user.Data);
            return true;
        }

        List<UserApiKey> GetUserApiKeysWithNames()
        {
            List<UserApiKey> result = mApiKeyStorage.User.GetAll(NO_ORG_ID);

            foreach (UserApiKey userApiKey in result)
                userApiKey.User = ResolveName(userApiKey.User);

            // The names are filled in on the storage list itself, and then the list is sorted by
            // description for display.
            return result.OrderBy(userApiKey => userApiKey.Description).ToList();
        }

        string ResolveName(string seidData)
        {
            // The SEID is rebuilt from the stored data with false as its second argument, and it
            // is resolved with the same empty organization string that TryWriteUserApiKey uses.
            return mSeidNameResolver.ResolveSeidName(string.Empty, new SEID(seidData, false));
        }

        readonly ApiKeyStorage mApiKeyStorage;
        readonly ISeidNameResolver mSeidNameResolver;

        const uint NO_ORG_ID = 0;
    }
}
