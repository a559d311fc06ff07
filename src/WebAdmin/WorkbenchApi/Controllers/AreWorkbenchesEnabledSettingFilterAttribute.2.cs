/*
 * Action filter that ends the decorated action with a 404 Not Found result unless the server
 * configuration reports workbenches as enabled.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

using Codice.CM.Server;

namespace WebAdmin.WorkbenchApi.Controllers
{
    class AreWorkbenchesEnabledSettingFilterAttribute :
        ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (ServerConf.Get().AreWorkbenchesEnabled())
                return;

            context.Result = new NotFoundResult();
        }
    }
}
