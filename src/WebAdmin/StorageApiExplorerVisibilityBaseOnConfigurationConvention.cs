/*
 * Hides actions of StorageController from ApiExplorer when the server configuration disables the
 * Storage API; other controllers, and all actions when the API is enabled, stay unchanged.
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;

using Codice.CM.Server;

using WebAdmin.StorageApi.Controllers;

namespace WebAdmin
{
    internal class StorageApiExplorerVisibilityBaseOnConfigurationConvention : IActionModelConvention
    {
        void IActionModelConvention.Apply(ActionModel action)
        {
            if (ServerConf.Get().IsStorageApiEnabled())
                return;

            var controllerType = action.Controller.ControllerType;

            if (controllerType != typeof(StorageController))
                return;

            action.ApiExplorer.IsVisible = false;
        }
    }
}
