/*
 * Serves the web UI page, optionally scoped to an organization taken from the route. A given
 * organization name must resolve to an existing organization, otherwise the response is 404. The
 * view receives a model built from the server version, that name and the server configuration
 * file.
 */
using Microsoft.AspNetCore.Mvc;

using WebAdmin.WebUI.Controllers.ModelBuilder;
using System.Net.Http;
using WebAdmin.CloudApi.Controllers;

namespace WebAdmin.WebUI.Controllers
{
    [Area("WebUI")]
    public class AppController : Controller
    {
        public AppController(
            IGetOrganizationInfo getOrganizationInfo,
            IServerVersion serverVersion)
        {
            mServerVersion = serverVersion;
            mGetOrganizationInfo = getOrganizationInfo;
        }

        [HttpGet]
        public IActionResult Index([FromRoute] string orgName)
        {
            if (!ModelState.IsValid)
                return BadRequest();

            // A null or empty name skips the lookup and renders the page with no organization.
            if (!string.IsNullOrEmpty(orgName))
            {
                var response = mGetOrganizationInfo.Get(orgName);

                // Both a lookup error and an id of 0 are treated as an unknown organization.
                if (response.Error != null || response.Id == 0)
                    return NotFound();
            }

            return View(WebUIConfiguration.Load(
                mServerVersion.Get(),
                orgName,
                Configuration.Controllers.ConfigurationFiles.GetServerConfFilePath()));
        }

        readonly IServerVersion mServerVersion;
        readonly IGetOrganizationInfo mGetOrganizationInfo;
    }
}
