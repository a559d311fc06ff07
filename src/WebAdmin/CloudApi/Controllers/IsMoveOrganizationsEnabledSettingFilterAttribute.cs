/*
 * Resource filter that lets a request through only when the server configuration enables
 * organization moves. Otherwise it answers 404, as if the endpoint did not exist.
 */
using System;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

using Codice.CM.Server;

namespace WebAdmin.CloudApi.Controllers
{
    internal class IsMoveOrganizationsEnabledSettingFilterAttribute :
        Attribute, IResourceFilter
    {
        public void OnResourceExecuting(ResourceExecutingContext context)
        {
            if (ServerConf.Get().IsMoveOrganizationsEnabled())
                return;

            // Setting Result here short-circuits the pipeline, so the action never runs.
            context.Result = new NotFoundResult();
        }

        public void OnResourceExecuted(ResourceExecutedContext context)
        { }
    }
}
