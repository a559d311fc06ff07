/*
 * Sets the API explorer group name to "internal" for each action whose controller class or action
 * method carries InternalApiAttribute; all other actions keep whatever group they had.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace WebAdmin
{
    class InternalApiConvention : IActionModelConvention
    {
        void IActionModelConvention.Apply(ActionModel action)
        {
            bool bIsInternalApiAction =
                action.Controller.Attributes.OfType<InternalApiAttribute>().Any() ||
                action.Attributes.OfType<InternalApiAttribute>().Any();

            if (bIsInternalApiAction)
            {
                action.ApiExplorer.GroupName = "internal";
            }

            return;
        }
    }
}
