/*
 * Short-circuits any action it decorates with 404 Not Found when the server configuration disables
 * workspaces; otherwise the action runs normally.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

using Codice.CM.Server;

namespace WebAdmin.WorkspaceApi.Controllers
{
    internal class AreWorkspacesEnabledSettingFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (ServerConf.Get().AreWorkspacesEnabled())
                return;

            context.Result = new NotFoundResult();
        }
    }
}
