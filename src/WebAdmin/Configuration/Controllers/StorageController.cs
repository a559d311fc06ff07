/*
 * Shows and saves the Jet storage settings for signed-in users, both through the "Jet" view.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.Configuration.Controllers.Storage;
using WebAdmin.Configuration.Models;

using DatalayerFs;
using Codice.CM.Server;
using System;


namespace WebAdmin.Configuration.Controllers
{
    [Microsoft.AspNetCore.Authorization.Authorize]
    [Area("Configuration")]
    public class StorageController : Controller
    {
        const string JET_VIEW = "Jet";

        public IActionResult Index()
        {
            return View(JET_VIEW, StorageConfiguration.Jet.Load(ConfigurationFiles.GetJetConfFilePath()));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SaveJet(JetConfigurationModel model)
        {
            // An invalid post redisplays the submitted values and writes nothing.
            if (!ModelState.IsValid)
                return View(JET_VIEW, model);

            StorageConfiguration.Jet.Save(model, ConfigurationFiles.GetJetConfFilePath());

            // Unlike the network and security pages, no updated flag is added to the redirect.
            return RedirectToAction("Index");
        }
    }
}
