/*
 * Action filter that makes any decorated action answer 404 while the server configuration has the
 * storage API disabled; setting Result skips the action.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

using Codice.CM.Server;


namespace WebAdmin.StorageApi.Controllers
{
    internal class IsStorageApiEnabledSettingFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (ServerConf.Get().IsStorageApiEnabled())
                return;

            context.Result = new NotFoundResult();
        }
    }
}
