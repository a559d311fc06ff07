/*
 * Both actions load every stored definition of their kind from the DevOps storage path and pick
 * the one that matches the name. They answer 404 when none matches. The definitions are read from
 * storage again on each request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Controllers
{
    /// <summary>
    /// Shows what a mergebot type or a plug type is, from its stored definition.
    /// </summary>
    [Area("DevOps")]
    [Authorize]
    public class LearnMoreController : Controller
    {
        public IActionResult Mergebot(string name)
        {
            PlugDefinition definition = FindMergebotDefinition.Find(
                name, MergebotDefinitionStorage.LoadAllMergebots(DevopsStoragePath.Get()));

            if (definition == null)
                return NotFound();

            return View(definition);
        }

        public IActionResult Plug(string name)
        {
            PlugDefinition definition = FindPlugDefinition.Find(
                name, PlugDefinitionStorage.LoadAllPlugs(DevopsStoragePath.Get()));

            if (definition == null)
                return NotFound();

            return View(definition);
        }
    }
}
