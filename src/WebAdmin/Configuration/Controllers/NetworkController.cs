/*
 * Serves the network settings page for signed-in users. Index loads the current ports and server
 * settings, RenderPort returns the markup for one new port row, and Save cleans, validates and
 * writes a posted model. The page's type string ("tcp-port", "ssl-port" or "udt-port") selects
 * both the model list name and the partial view. Any other value yields an empty list name and a
 * 404.
 */
using System;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.Configuration;

using WebAdmin.Configuration.Controllers.Network;
using WebAdmin.Configuration.Models;
using WebAdmin.WebApi.Controllers;

namespace WebAdmin.Configuration.Controllers
{
    [Microsoft.AspNetCore.Authorization.Authorize]
    [Area("Configuration")]
    public class NetworkController : Controller
    {
        public IActionResult Index()
        {
            NetworkConfigurationModel networkConfiguration = Network.NetworkConfiguration.Load(
                ConfigurationFiles.GetNetworkConfFilePath(),
                ConfigurationFiles.GetServerConfFilePath());
            return View(networkConfiguration);
        }

        public IActionResult RenderPort(string type, int id)
        {
            // A binding failure is only recorded here; the partial is still returned.
            if (!ModelState.IsValid)
            {
                ModelState.AddModelError("",
                    "Invalid request: " + Errors.GetErrorMessageFromModel(ModelState));
            }

            // The row index and the target list name reach the partial through ViewData rather
            // than through the model.
            ViewData["id"] = id;
            ViewData["propertyName"] = GetPortPropertyName(type);
            return BuildPortPartialView(type);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Save(NetworkConfigurationModel model)
        {
            // Cleaning runs before the validity check and Validate, so deleted rows are gone from
            // a redisplayed form and Validate sees no null lists.
            Network.NetworkConfiguration.CleanModel(model);

            if (!ModelState.IsValid)
                return View("Index", model);

            string errormessage;
            if (!Network.NetworkConfiguration.Validate(model, out errormessage))
            {
                // The empty key makes this a model-wide error rather than one tied to a field.
                ModelState.AddModelError("", errormessage);
                return View("Index", model);
            }

            Network.NetworkConfiguration.Save(
                model,
                ConfigurationFiles.GetNetworkConfFilePath(),
                ConfigurationFiles.GetServerConfFilePath());

            // The updated flag travels as a query string value on the redirected Index request.
            return RedirectToAction("Index", new { updated = true });
        }

        static string GetPortPropertyName(string type)
        {
            switch (type)
            {
                case "tcp-port":
                    return "TcpPorts";
                case "ssl-port":
                    return "SslPorts";
                case "udt-port":
                    return "UdtPorts";
                default:
                    return string.Empty;
            }
        }

        IActionResult BuildPortPartialView(string type)
        {
            switch (type)
            {
                case "tcp-port":
                    // New rows come pre-filled: TCP and UDT on 8087, SSL on 8088 with a
                    // certificate file name, all bound to "any".
                    return PartialView("_TcpPortPartial", new Port
                        { PortNumber = 8087,
                          BindTo = "any" });
                case "ssl-port":
                    return PartialView("_SslPortPartial", new SslPort
                        { PortNumber = 8088,
                          PfxCertificate = "ssl-certificate.pfx",
                          PfxPassword = "<pfx-password>",
                          BindTo = "any" });
                case "udt-port":
                    return PartialView("_UdtPortPartial", new Port
                        { PortNumber = 8087,
                          BindTo = "any" });
                default:
                    return NotFound(type);
            }
        }
    }
}
