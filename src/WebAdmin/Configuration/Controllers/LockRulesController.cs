/*
 * Shows and saves lock rules: one global rule set under the key "*" and rule sets for single
 * repositories. Index reads the rules for the empty organization name and builds rows only for
 * repositories that have rules, listing every repository name for the user to choose from.
 * RenderLockRule returns a blank row for adding another repository. Save checks the posted rows
 * against the repositories the server lists, then writes a single dictionary from repository name
 * to rules, with "*" holding the global set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.Configuration.Models;
using WebAdmin.WebApi.Controllers;
using WebAdmin.CloudApi.Controllers;

namespace WebAdmin.Configuration.Controllers
{
    [Authorize]
    [Area("Configuration")]
    public class LockRulesController : Controller
    {
        public LockRulesController(IRepositoriesQuery repositoriesQuery)
        {
            mRepositoriesQuery = repositoriesQuery;
        }

        public IActionResult Index()
        {
            // The method call context stored in the HTTP context is passed to the repository and
            // rules queries.
            var methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var organizationRules = LockRulesControl.GetOrganizationRules(string.Empty, mRepositoriesQuery, methodCall);

            var model = new LockRulesModel {
                GlobalRules =  new RepositoryLockRuleModel() {
                    Rules = organizationRules.GlobalRules,
                    RepositoryName = "*",
                    IsDeleted = false,
                },
                RepositoryRules = organizationRules.Repositories
                    .Where(r => !string.IsNullOrEmpty(r.Rules))
                    .Select(r => new RepositoryLockRuleModel {
                        RepositoryName = r.Name,
                        Rules = r.Rules,
                        IsDeleted = false,
                }).ToList(),
                AvailableRepositories = organizationRules.Repositories.Select(r => r.Name).ToList()
            };

            return View(model);
        }

        public IActionResult RenderLockRule(int id)
        {
            if (!ModelState.IsValid)
            {
                ModelState.AddModelError("",
                    "Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
            }

            // The partial receives the row index and the list property name through ViewData,
            // along with an empty rule that is not marked deleted.
            ViewData["id"] = id;
            ViewData["propertyName"] = nameof(LockRulesModel.RepositoryRules);

            return PartialView("_LockRulePartial", new RepositoryLockRuleModel
            {
                IsDeleted = false
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Save(LockRulesModel model)
        {
            var methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            // Model binding leaves the list null when no rows are posted, which would break the
            // loops below.
            model.RepositoryRules = model.RepositoryRules ?? new List<RepositoryLockRuleModel>();
            // The repository list is fetched again from the server instead of being taken from the
            // post; it is used both for validation and for showing Index again on error.
            model.AvailableRepositories = GetAvailableRepositories(methodCall);

            // Validate repositories
            var checkedRepositories = new HashSet<string>();
            foreach (var repo in model.RepositoryRules)
            {
                if (repo.IsDeleted)
                {
                    // Deleted rows have their repository name error removed, so a deleted row left
                    // blank does not block the save.
                    ModelState.Remove($"RepositoryRules[{model.RepositoryRules.IndexOf(repo)}].RepositoryName");
                }
                else if (!string.IsNullOrWhiteSpace(repo.RepositoryName))
                {
                    // The name "*" is reserved for the global rules, even when it is surrounded by
                    // spaces.
                    if (repo.RepositoryName.Trim() == "*")
                    {
                        ModelState.AddModelError("", $"Repository name '{repo.RepositoryName}' is invalid.");
                    }
                    else if (checkedRepositories.Contains(repo.RepositoryName))
                    {
                        ModelState.AddModelError("", $"Duplicate repository: {repo.RepositoryName}");
                    }
                    else if (!model.AvailableRepositories.Contains(repo.RepositoryName))
                    {
                        ModelState.AddModelError("", $"Unknown repository: {repo.RepositoryName}");
                    }
                    else
                    {
                        checkedRepositories.Add(repo.RepositoryName);
                    }
                }
            }

            if (!ModelState.IsValid)
            {
                return View("Index", model);
            }

            var rulesJson = new Dictionary<string, string>();
            // When the global rules are missing or empty, the "*" key is left out entirely.
            if (model.GlobalRules != null && !string.IsNullOrEmpty(model.GlobalRules.Rules))
            {
                rulesJson.Add("*", model.GlobalRules.Rules);
            }

            foreach (var repo in model.RepositoryRules)
            {
                if (!repo.IsDeleted && !string.IsNullOrEmpty(repo.RepositoryName))
                {
                    // Validation above rejected repeated non-blank names and "*", which would
                    // otherwise collide with each other or with the global key in Add.
                    rulesJson.Add(repo.RepositoryName, repo.Rules);
                }
            }

            // The complete dictionary is written in one call for the empty organization name, the
            // same one Index reads.
            LockRulesControl.SetOrganizationRules(string.Empty, rulesJson);

            return RedirectToAction(nameof(Index));
        }

        List<string> GetAvailableRepositories(PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            // Only VCS repositories are offered, so a rule for any other kind of repository fails
            // the known-repository check as unknown.
            return mRepositoriesQuery.GetAllRepositoryInfo(string.Empty, Codice.CM.Common.RepositoryType.VCS, methodCall)
                .Select(repo => repo.Name)
                .ToList();
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
    }
}
