/*
 * Hides the actions of the workbench-related controllers from the API explorer when the server
 * configuration reports workbenches as disabled. Each action's controller type is compared against
 * a fixed list; actions of other controllers are left untouched, and listed ones keep their
 * default visibility when workbenches are enabled. Only API explorer visibility changes, so the
 * actions remain routable either way.
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;

using Codice.CM.Server;

using WebAdmin.WorkbenchApi.Controllers;

namespace WebAdmin
{
    class WorkbenchesApiExplorerVisibilityBaseOnConfigurationConvention : IActionModelConvention
    {
        void IActionModelConvention.Apply(ActionModel action)
        {
            bool bIsWorkbenchController = action.Controller.ControllerType == typeof(ProjectsController)
                || action.Controller.ControllerType == typeof(WorkbenchesController)
                || action.Controller.ControllerType == typeof(WorkbenchChangesController)
                || action.Controller.ControllerType == typeof(WorkbenchBranchesController)
                || action.Controller.ControllerType == typeof(WorkbenchJobsController)
                || action.Controller.ControllerType == typeof(WorkbenchItemsController)
                || action.Controller.ControllerType == typeof(WorkbenchContentsController)
                || action.Controller.ControllerType == typeof(WorkbenchTreesController)
                || action.Controller.ControllerType == typeof(WorkbenchItemsController);

            if (!bIsWorkbenchController)
                return;

            // The configuration is read once for each matching action while the application model
            // is built, not per request.
            if (!ServerConf.Get().AreWorkbenchesEnabled())
                action.ApiExplorer.IsVisible = false;
        }
    }
}
