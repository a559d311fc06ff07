/*
 * Edits merge rules stored through the injected IStoreMergeRules under the empty key. Index
 * converts the stored rules to web models, using an empty array when the conversion returns null.
 * RenderMergeRule and RenderAttributeMatching return blank partials for adding entries on the
 * page. Save clears the source matching for rule types that do not use it, validates, converts the
 * rules back and stores them, so Read and Save must use the same key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.Configuration.Controllers.MergeRules;
using WebAdmin.Configuration.Models;
using WebAdmin.WebApi.Controllers;

using Codice.CM.Server.MergeRules;

namespace WebAdmin.Configuration.Controllers
{
    [Authorize]
    [Area("Configuration")]
    public class MergeRulesController : Controller
    {
        public MergeRulesController(IStoreMergeRules mergeConstraintStorage)
        {
            mStoreMergeRules = mergeConstraintStorage;
        }

        public IActionResult Index()
        {
            return View(
                MergeRulesModelConvert.ToWebModel(mStoreMergeRules.Read(string.Empty)) ??
                Array.Empty<MergeRuleWebModel>());
        }

        public IActionResult RenderMergeRule()
        {
            // The "rules" prefix is the same as the parameter name that Save binds.
            ViewData["propertyName"] = "rules";

            // A new rule starts enabled, requires reviewed merges, and has an empty repository
            // pattern and empty matchings.
            return PartialView("_MergeRulePartial", new MergeRuleWebModel {
                IsEnabled = true,
                RepositoriesPattern = string.Empty,
                Rule = MergeRuleWebModel.RuleType.OnlyAllowMergesIfReviewed,

                MatchingTo = MergeRuleWebModel.Matching.Empty,
                MatchingFrom = MergeRuleWebModel.Matching.Empty
            });
        }

        public IActionResult RenderAttributeMatching([FromQuery] string matchingPrefix)
        {
            if (!ModelState.IsValid)
            {
                ModelState.AddModelError("",
                    "Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
            }

            // The caller chooses the field prefix through the query string; a missing prefix
            // becomes an empty string.
            ViewData["propertyName"] = matchingPrefix ?? string.Empty;

            return PartialView("_BranchAttributeMatchingPartial",
                new MergeRuleWebModel.Matching.AttributeMatching());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Save([FromForm] MergeRuleWebModel[] rules)
        {
            for (int i = 0; i < rules.Length; ++i)
            {
                if (rules[i].Rule == MergeRuleWebModel.RuleType.OnlyAllowMergesFromChildren ||
                    rules[i].Rule == MergeRuleWebModel.RuleType.OnlyAllowMergesFromParent)
                {
                    // as we don't render fields, we must clear manually
                    rules[i].MatchingFrom = MergeRuleWebModel.Matching.Empty;

                    // Validation errors for the hidden fields would otherwise make the form
                    // invalid; for i = 1, every key starting with "rules[1].MatchingFrom" is
                    // removed.
                    var keysToRemove = ModelState.Keys.Where(key => key.StartsWith($"rules[{i}].MatchingFrom")).ToArray();
                    foreach (var key in keysToRemove)
                    {
                        ModelState.Remove(key);
                    }
                }
            }

            if (!ModelState.IsValid)
            {
                // The posted rules are shown again so the user keeps their edits while fixing the
                // errors.
                return View("Index", rules);
            }

            var mergeRules = MergeRulesModelConvert.ToMergeRule(rules);

            // A null conversion result is stored as an empty rule set.
            mStoreMergeRules.Save(string.Empty, mergeRules ?? Array.Empty<MergeRule>());
            return RedirectToAction(nameof(Index));
        }

        readonly IStoreMergeRules mStoreMergeRules;
    }
}
