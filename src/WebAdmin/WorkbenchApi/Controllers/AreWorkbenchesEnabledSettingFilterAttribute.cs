/*
 * Action filter that lets the action run only when the server configuration enables workbenches;
 * otherwise it sets a 404 Not Found result and the action never executes.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

using Codice.CM.Server;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal class AreWorkbenchesEnabledSettingFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            ServerConf serverConf = ServerConf.Get();

            if (serverConf.AreWorkbenchesEnabled())
                return;

            context.Result = new NotFoundResult();
        }
    }
}
