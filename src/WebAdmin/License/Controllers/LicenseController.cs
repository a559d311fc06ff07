/*
 * Admin pages for viewing the server license, changing its renewal token and uploading a license
 * file. Every action redirects back to Index after its work. On invalid model state, the error
 * text is placed in TempData before the redirect.
 */
using System.IO;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.CM.ConfigureLoader;
using SecurityManager.License;
using WebAdmin.License.Models;
using WebAdmin.WebApi.Controllers;


namespace WebAdmin.License.Controllers
{
    [Area("License")]
    [Authorize]
    public class LicenseController : Controller
    {
        public IActionResult Index()
        {
            LicenseModel model = LicenseConfiguration.Load(
                StoredLicenseRetriever.GetStoredLicense(0),
                LicenseFiles.GetLicenseTokenFilePath(),
                System.DateTime.Now);

            // Trial and extended trial licenses get their own view; every other license, expired
            // or not, uses the License view.
            if (model.IsTrialLicense || model.IsExtendedTrialLicense)
                return View("TrialLicense", model);

            return View("License", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult ChangeLicenseToken(string licenseToken)
        {
            if (!ModelState.IsValid)
            {
                TempData["ErrorMessage"] =
                    Errors.GetErrorMessageFromModel(ModelState);
                return RedirectToAction(nameof(Index));
            }

            // An empty token only removes the token file; the license file and the license manager
            // are left as they are.
            if (string.IsNullOrEmpty(licenseToken))
            {
                LicenseConfiguration.DeleteLicenseToken(LicenseFiles.GetLicenseTokenFilePath());
                return (RedirectToAction(nameof(Index)));
            }

            // For a non-empty token, the token is written first, then the license file is deleted,
            // and Reload runs only after both file changes.
            LicenseConfiguration.SaveLicenseToken(
                LicenseFiles.GetLicenseTokenFilePath(), licenseToken);

            LicenseConfiguration.DeleteLicenseFile(LicenseFiles.GetLicenseFilePath());

            LicenseManagerFactory.Get().Reload();

            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        public IActionResult UploadLicense(IFormFile file)
        {
            if (!ModelState.IsValid)
            {
                TempData["ErrorMessage"] =
                    Errors.GetErrorMessageFromModel(ModelState);
                return RedirectToAction(nameof(Index));
            }

            if (file == null)
                return (RedirectToAction(nameof(Index)));

            // FileMode.Create replaces any existing license file, and FileShare.ReadWrite lets
            // other handles open it while the copy runs.
            using (FileStream fileStream =
                new FileStream(LicenseFiles.GetLicenseFilePath(),
                FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                file.CopyTo(fileStream);
            }

            return (RedirectToAction(nameof(Index)));
        }
    }
}
