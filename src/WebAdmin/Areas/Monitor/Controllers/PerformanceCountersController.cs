/*
 * Serves the performance counters monitor to authenticated users. Index renders a view and
 * RefreshMonitor returns the same model as JSON, and each request builds a fresh model.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.Monitor.Controllers.PerformanceCounters;

namespace WebAdmin.Areas.Monitor.Controllers
{
    [Authorize]
    [Area("Monitor")]
    public class PerformanceCountersController : Controller
    {
        public IActionResult Index()
        {
            return View(
                PerformanceCountersModelBuilder.Build());
        }

        public IActionResult RefreshMonitor()
        {
            return Json(
                PerformanceCountersModelBuilder.Build());
        }
    }
}
