/*
 * Lets signed-in users create a support bundle and then download it, in two requests. CreateBundle
 * builds the zip and returns its GUID as JSON. GetBundle takes that GUID back to find the file and
 * stream it.
 */
using System;
using System.IO;

using System.Net.Http;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;

using Codice.Utils;

using WebAdmin.WebApi.Controllers;

namespace WebAdmin.Configuration.Controllers
{
    [Microsoft.AspNetCore.Authorization.Authorize]
    [Area("Support")]
    public class SupportController : Controller
    {
        public IActionResult Index()
        {
            return View();
        }

        [HttpPost]
        public IActionResult CreateBundle()
        {
            Guid bundleGuid = Guid.NewGuid();

            Support.CreateBundle(bundleGuid);

            return Json(new { bundleGuid = bundleGuid });
        }

        [DeleteResponseFile]
        [HttpGet]
        public IActionResult GetBundle(string bundleGuid)
        {
            // new Guid throws FormatException when the text is not a GUID, and OpenRead throws if
            // no bundle exists for it.
            Stream bundleFile = System.IO.File.OpenRead(
                Support.GetBundlePath(new Guid(bundleGuid)));

            FileStreamResult fileStreamResult = new FileStreamResult(
                bundleFile, "application/octet-stream");

            // The download name is fixed, whatever the GUID of the file on disk.
            fileStreamResult.FileDownloadName = "support-bundle.zip";
            return fileStreamResult;
        }
    }
}
