/*
 * Hides WorkspacesController actions from ApiExplorer output when the server configuration
 * disables workspaces; actions of other controllers, and all actions when workspaces are enabled,
 * are left unchanged.
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;

using Codice.CM.Server;

using WebAdmin.WorkspaceApi.Controllers;

namespace WebAdmin
{
    internal class WorkspacesApiExplorerVisibilityBaseOnConfigurationConvention : IActionModelConvention
    {
        void IActionModelConvention.Apply(ActionModel action)
        {
            var controllerType = action.Controller.ControllerType;

            if (controllerType != typeof(WorkspacesController))
                return;

            if (!ServerConf.Get().AreWorkspacesEnabled())
            {
                action.ApiExplorer.IsVisible = false;
            }
        }
    }
}
