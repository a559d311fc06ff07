using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.Monitor.Controllers.Performance;

namespace WebAdmin.Areas.Monitor.Controllers
{
    /// <summary>
    /// The server's last-hour call figures, transfers and process state. The refresh endpoint
    /// returns the same model as JSON, so the page can poll it.
    /// </summary>
    [Authorize]
    [Area("Monitor")]
    public class PerformanceController : Controller
    {
        public IActionResult Index()
        {
            return View(
                PerformanceModelBuilder.Build());
        }

        public IActionResult RefreshMonitor()
        {
            return Json(
                PerformanceModelBuilder.Build());
        }
    }
}
