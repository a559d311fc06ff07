/*
 * Serves the DevOps dashboard for NO_ORG_ID. It returns the full page built by
 * DashboardModelBuilder and partial views that start, stop or refresh a single mergebot or plug.
 * Start and stop act on the named item and answer with its partial rebuilt from the current model.
 * The merge report reads merge activity through the injected IBranchesQuery as the secured system
 * user, with the method call stored for this request in HttpContext.
 */
using System;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using PlasticPipe.Server;

using WebAdmin.DevOps.Controllers.Dashboard;
using WebAdmin.DevOps.Models;
using WebAdmin.GalviLio.Controllers;
using IBranchesQuery = WebAdmin.WebApi.Controllers.IBranchesQuery;

namespace WebAdmin.DevOps.Controllers
{
    /// <summary>
    /// The configured mergebots and plugs with their state, their start and stop actions, and the
    /// daily merge report of each mergebot. Everything runs for organization 0.
    /// </summary>
    [Area("DevOps")]
    [Authorize]
    public class DashboardController : Controller
    {
        public DashboardController(IBranchesQuery branchesQuery)
        {
            mBranchesQuery = branchesQuery;
        }

        public IActionResult Index()
        {
            return View(DashboardModelBuilder.Build());
        }

        /// <summary>
        /// The graph covers the last week; the merge list covers today and the daysago days
        /// before it.
        /// </summary>
        public IActionResult DailyMergeReport(string mergebotName, int? daysago)
        {
            // The method call registered for this request is taken from HttpContext and passed
            // down, so the activity queries run in its context.
            PlasticMethodCall methodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            // The report runs as the secured system user, not as the signed-in admin.
            SEID seid = SecuredSystemUser.Get(string.Empty);

            // A missing daysago counts as 0, so the merge list then covers today alone, while
            // daysago 3 covers today and the three days before. DateTime.Now makes the range
            // follow local server time.
            MergeActivity activity = MergeActivityRetriever.GetMergeActivity(
                NO_ORG_ID,
                mergebotName,
                DateTime.Now,
                GRAPH_DAYS,
                daysago ?? 0,
                mBranchesQuery,
                seid,
                methodCall);

            return PartialView(MergeReportModelBuilder.BuildModel(activity));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult StartMergebot(string mergebotName)
        {
            Mergebot.Start(NO_ORG_ID, mergebotName);
            // The partial is rebuilt after Start returns, so it shows the state GetModel reports
            // at that point.
            return PartialView("MergebotPartial", Mergebot.GetModel(mergebotName));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult StopMergebot(string mergebotName)
        {
            Mergebot.Stop(NO_ORG_ID, mergebotName);
            return PartialView("MergebotPartial", Mergebot.GetModel(mergebotName));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult StartPlug(string plugName)
        {
            Plug.Start(NO_ORG_ID, plugName);
            return PartialView("PlugPartial", Plug.GetModel(plugName));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult StopPlug(string plugName)
        {
            Plug.Stop(NO_ORG_ID, plugName);
            return PartialView("PlugPartial", Plug.GetModel(plugName));
        }

        public IActionResult MergebotPartial(string mergebotName)
        {
            MergebotModel model = Mergebot.GetModel(mergebotName);

            // A name with no model is answered with 404.
            if (model == null)
                return NotFound();

            return PartialView(model);
        }

        public IActionResult PlugPartial(string plugName)
        {
            PlugModel model = Plug.GetModel(plugName);

            if (model == null)
                return NotFound();

            return PartialView(model);
        }

        readonly IBranchesQuery mBranchesQuery;

        const uint NO_ORG_ID = 0;
        /// <summary>
        /// This is the span of the merge graph in days.
        /// </summary>
        const int GRAPH_DAYS = 7;
    }
}
