/*
 * Serves the admin pages for choosing how the server authenticates users and for configuring the
 * chosen mode. Every action that needs the server configuration loads it from disk at that moment,
 * and Index picks a view from the stored working mode. In user/password mode the actions manage
 * users and groups kept in two files whose paths are set in the constructor. Actions that redirect
 * pass error text through TempData with AddErrorForRedirect, and Index and EditGroup turn it back
 * into a model error with AddModelErrorFromRedirection. Form posts either redisplay a view with
 * model errors or redirect; the SAML save and LDAP connection test return JSON instead.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.LdapProvider;
using Codice.CM.SEIDInfo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using PlasticPipe.Server;

using SecurityManager.Tokens;

using WebAdmin.Configuration.Controllers.Authentication;
using WebAdmin.Configuration.Models;
using WebAdmin.WebApi.Controllers;

namespace WebAdmin.Configuration.Controllers
{
    [Authorize]
    [Area("Configuration")]
    public class AuthenticationController : Controller
    {
        /// <summary>
        /// The users and groups file paths are resolved once here and are shared by every user and
        /// group action below.
        /// </summary>
        public AuthenticationController()
        {
            mUsersFile = ConfigurationFiles.GetUpUsersFilePath();
            mGroupsFile = ConfigurationFiles.GetUpGroupsFilePath();
        }

        public IActionResult Index()
        {
            // Because the configuration is read from disk on each request, a mode saved by
            // ChangeAuthmode shows up on the redirect back to this action.
            ServerConfigData serverConfigData = ServerConfigDataFile.Load(ConfigurationFiles.GetServerConfFilePath());

            // Any working mode without a case below falls to default and throws, so the request
            // fails instead of showing a page.
            switch (AuthConfiguration.GetSeidWorkingMode(serverConfigData.WorkingMode))
            {
                case SEIDWorkingMode.NameWorkingMode:
                    return View("NameWorkingMode");
                case SEIDWorkingMode.NameIDWorkingMode:
                    return View("NameIDWorkingMode");
                case SEIDWorkingMode.ADWorkingMode:
                    return View("ADWorkingMode");
                case SEIDWorkingMode.LDAPWorkingMode:
                    return View("LDAPWorkingMode", AuthConfiguration.GetLdapConfiguration(serverConfigData));
                case SEIDWorkingMode.UPWorkingMode:
                    // This call comes before GetUpConfiguration reads the two files.
                    AuthConfiguration.EnsureFilesExist(mUsersFile, mGroupsFile);
                    // This picks up an error stored by a redirecting action such as RemoveUser or
                    // ChangeAuthmode, so it appears on this page.
                    AddModelErrorFromRedirection();
                    return View("UPWorkingMode", AuthConfiguration.GetUpConfiguration(mUsersFile, mGroupsFile));
                case SEIDWorkingMode.SAMLWorkingMode:
                    return View("SAMLWorkingMode", AuthConfiguration.GetSamlConfiguration(serverConfigData));
                default:
                    throw new Exception(string.Format("Not supported working mode {0}", serverConfigData.WorkingMode));
            }
        }

        /// <summary>
        /// The GET form opens with the mode currently stored in the server configuration already
        /// selected.
        /// </summary>
        public IActionResult ChangeAuthMode()
        {
            ServerConfigData serverConfigData = ServerConfigDataFile.Load(ConfigurationFiles.GetServerConfFilePath());

            ChangeAuthModeViewModel model = new()
            {
                Mode = AuthConfiguration.GetSeidWorkingMode(serverConfigData.WorkingMode)
            };

            return View(model);
        }

        /// <summary>
        /// Action names match without regard to case, so this POST pairs with the GET
        /// ChangeAuthMode above.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult ChangeAuthmode(ChangeAuthModeViewModel model)
        {
            if (!ModelState.IsValid)
            {
                // ModelState does not survive a redirect, so the message goes through TempData for
                // Index to show.
                AddErrorForRedirect("Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
                return RedirectToAction(nameof(Index));
            }

            ServerConfigData serverConfigData = ServerConfigDataFile.Load(ConfigurationFiles.GetServerConfFilePath());

            // The enum member's name is what gets written as the working mode string.
            serverConfigData.WorkingMode = model.Mode.ToString();
            // Only the working mode is changed; the other settings loaded above are written back
            // as they were read.
            ServerConfigDataFile.Save(ConfigurationFiles.GetServerConfFilePath(), serverConfigData);
            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SaveLdapSettings(LdapConfigurationModel model)
        {
            // Both success and failure re-render the LDAP view with the posted model, so the form
            // keeps what the user typed.
            if (!ModelState.IsValid)
            {
                return View("LDAPWorkingMode", model);
            }

            try
            {
                AuthConfiguration.SaveLdapConfiguration(model, ConfigurationFiles.GetServerConfFilePath());
                return View("LDAPWorkingMode", model);
            }
            catch (Exception ex)
            {
                // The empty key makes the exception message an error for the whole form rather
                // than for one field.
                ModelState.AddModelError(string.Empty, ex.Message);
                return View("LDAPWorkingMode", model);
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SaveSamlSettings(SamlConfigurationModel model)
        {
            if (!ModelState.IsValid)
            {
                // An invalid model returns a bare false rather than an object with a success flag,
                // so the caller has to handle both shapes.
                return Json(false);
            }

            try
            {
                AuthConfiguration.SaveSamlConfiguration(model, ConfigurationFiles.GetServerConfFilePath());
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult TestConnection(LdapConfigurationModel model)
        {
            if (!ModelState.IsValid)
            {
                return Json(false);
            }

            try
            {
                // The parameters are built from the posted form without being saved, so the test
                // checks settings the user has not stored yet.
                LdapParameters ldapParams = AuthConfiguration.BuildLdapParameters(model);

                ActiveDirectoryConnector.TestConnection(ldapParams);
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                // Any exception from building the parameters or connecting is reported through the
                // message field rather than as an HTTP error.
                return Json(new { success = false, message = ex.Message});
            }
        }

        [HttpPost]
        public IActionResult GenerateLdapToken()
        {
            // A new key is returned on every call, and nothing is stored here.
            return Json(new { token = TokenSecretKey.Create() });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult AddUser(AddUserModel model)
        {
            if (!ModelState.IsValid)
            {
                return View("UpAddUser", model);
            }

            try
            {
                // Only the users file is passed, so adding a user does not touch groups.
                AuthConfiguration.AddUser(model.Name, model.Password, mUsersFile);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View("UpAddUser", model);
            }
            return RedirectToAction(nameof(Index));
        }

        public IActionResult EditUser(string name)
        {
            if (!ModelState.IsValid)
            {
                AddErrorForRedirect("Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
                return RedirectToAction(nameof(Index));
            }

            // An unknown user name redirects to Index without any error message.
            if (!AuthConfiguration.ExistsUser(name, mUsersFile))
            {
                return RedirectToAction(nameof(Index));
            }

            // OldName and NewName both start as the current name; RenameUser looks the user up by
            // OldName, and ResetPassword also uses OldName.
            EditUserModel user = new EditUserModel();
            user.OldName = name;
            user.NewName = name;

            return View("UpEditUser", user);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult RenameUser(EditUserModel model)
        {
            if (!ModelState.IsValid)
            {
                return View("UpEditUser", model);
            }

            try
            {
                // Both files are passed, unlike AddUser, so the rename can reach the groups file
                // as well as the users file.
                AuthConfiguration.RenameUser(model.OldName, model.NewName, mUsersFile, mGroupsFile);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View("UpEditUser", model);
            }
            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult ResetPassword(EditUserModel model)
        {
            if (!ModelState.IsValid)
            {
                return View("UpEditUser", model);
            }

            // A null or empty password is rejected before the users file is opened, and the edit
            // view is shown again.
            if (string.IsNullOrEmpty(model.Password))
            {
                ModelState.AddModelError("", "Password cannot be empty.");
                return View("UpEditUser", model);
            }

            try
            {
                AuthConfiguration.ChangeUserPassword(model.OldName, model.Password, mUsersFile);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View("UpEditUser", model);
            }
            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult RemoveUser(string name)
        {
            if (!ModelState.IsValid)
            {
                AddErrorForRedirect("Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
                return RedirectToAction(nameof(Index));
            }

            // Removing a user who does not exist is a silent redirect, not an error.
            if (!AuthConfiguration.ExistsUser(name, mUsersFile))
            {
                return RedirectToAction(nameof(Index));
            }

            try
            {
                AuthConfiguration.DeleteUser(name, mUsersFile, mGroupsFile);
            }
            catch (Exception ex)
            {
                // The failure is still followed by the same redirect; the message reaches Index
                // through TempData.
                AddErrorForRedirect(ex.Message);
            }

            return RedirectToAction(nameof(Index));
        }

        public IActionResult AddGroup()
        {
            // The add-group form starts with no model.
            return View("UpAddGroup", null);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult AddGroup(AddGroupModel model)
        {
            if (!ModelState.IsValid)
            {
                return View("UpAddGroup", model);
            }

            try
            {
                // Only the groups file is written when a group is added.
                AuthConfiguration.AddGroup(model.Name, mGroupsFile);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View("UpAddGroup", model);
            }
            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult RenameGroup(EditGroupModel renameModel)
        {
            if (!ModelState.IsValid)
            {
                AddErrorForRedirect("Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
                return RedirectToAction(nameof(Index));
            }

            try
            {
                AuthConfiguration.RenameGroup(renameModel.OldName, renameModel.NewName, mGroupsFile);
            }
            catch (Exception ex)
            {
                AddErrorForRedirect(ex.Message);
                // A failed rename returns to the old group's edit page, where EditGroup shows the
                // stored message.
                return RedirectToAction(nameof(EditGroup), new { name = renameModel.OldName });
            }
            return RedirectToAction(nameof(Index));
        }

        public IActionResult EditGroup(string name)
        {
            if (!ModelState.IsValid)
            {
                AddErrorForRedirect("Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
                return RedirectToAction(nameof(Index));
            }

            // A group lookup needs both files; a null result means no such group exists, and the
            // request redirects without an error.
            GroupModel group = AuthConfiguration.GetGroup(name, mUsersFile, mGroupsFile);

            if (group == null)
            {
                return RedirectToAction(nameof(Index));
            }

            AddModelErrorFromRedirection();
            return View("UpEditGroup", group);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult RemoveGroup(string name)
        {
            if (!ModelState.IsValid)
            {
                AddErrorForRedirect("Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
                return RedirectToAction(nameof(Index));
            }

            // The group's existence is checked first, so removing an unknown group is a silent
            // redirect.
            GroupModel group = AuthConfiguration.GetGroup(name, mUsersFile, mGroupsFile);

            if (group == null)
            {
                return RedirectToAction(nameof(Index));
            }

            try
            {
                AuthConfiguration.DeleteGroup(name, mGroupsFile);
            }
            catch (Exception ex)
            {
                AddErrorForRedirect(ex.Message);
            }
            return RedirectToAction(nameof(Index));
        }

        public IActionResult AddUser()
        {
            return View("UpAddUser", null);
        }

        public IActionResult AddGroupToGroup(string name)
        {
            // An invalid request does not stop the form from showing; the error is only added to
            // the page.
            if (!ModelState.IsValid)
            {
                ModelState.AddModelError("", "Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
            }

            AddMemberModel model = new AddMemberModel();
            model.Group = name;
            return View("UpAddGroupToGroup", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult AddGroupToGroup(AddMemberModel model)
        {
            if (!ModelState.IsValid)
            {
                return View("UpAddGroupToGroup", model);
            }

            try
            {
                // Only the groups file is passed when a group is nested inside another group.
                AuthConfiguration.AddGroupToGroup(model, mGroupsFile);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View("UpAddGroupToGroup", model);
            }
            // On success the user goes back to the edit page of the group that received the new
            // member.
            return RedirectToAction(nameof(EditGroup), new { name = model.Group });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult RemoveUserFromGroup(string name, string group)
        {
            if (!ModelState.IsValid)
            {
                AddErrorForRedirect("Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
                return RedirectToAction(nameof(EditGroup), new { name = (string)null });
            }

            try
            {
                // Errors are sent through TempData, and the same redirect to the group's edit page
                // follows either way.
                AuthConfiguration.DeleteUserFromGroup(name, group, mUsersFile, mGroupsFile);
            }
            catch (Exception ex)
            {
                AddErrorForRedirect(ex.Message);
            }
            return RedirectToAction(nameof(EditGroup), new { name = group });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult RemoveGroupFromGroup(string name, string group)
        {
            if (!ModelState.IsValid)
            {
                AddErrorForRedirect("Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
                return RedirectToAction(nameof(EditGroup), new { name = (string)null });
            }

            try
            {
                AuthConfiguration.DeleteGroupFromGroup(name, group, mGroupsFile);
            }
            catch (Exception ex)
            {
                AddErrorForRedirect(ex.Message);
            }
            return RedirectToAction(nameof(EditGroup), new { name = group });
        }

        /// <summary>
        /// TempData keeps the value across the following redirect, which ModelState cannot do.
        /// </summary>
        private void AddErrorForRedirect(string message)
        {
            TempData["ErrorMessage"] = message;
        }

        private void AddModelErrorFromRedirection()
        {
            // Reading the entry marks it for removal, so the message is shown once; when there is
            // no entry, nothing is added.
            string errorMessage = TempData["ErrorMessage"] as string;

            if (errorMessage == null)
            {
                return;
            }

            ModelState.AddModelError("", errorMessage);
        }

        public IActionResult AddUserToGroup(string name)
        {
            if (!ModelState.IsValid)
            {
                ModelState.AddModelError("", "Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
            }

            AddMemberModel model = new AddMemberModel();
            model.Group = name;
            return View("UpAddUserToGroup", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult AddUserToGroup(AddMemberModel model)
        {
            if (!ModelState.IsValid)
            {
                return View("UpAddUserToGroup", model);
            }

            try
            {
                // Both files are passed here, while AddGroupToGroup passes only the groups file.
                AuthConfiguration.AddUserToGroup(model, mUsersFile, mGroupsFile);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View("UpAddUserToGroup", model);
            }
            return RedirectToAction(nameof(EditGroup), new { name = model.Group });
        }

        readonly string mUsersFile;
        readonly string mGroupsFile;
    }
}
