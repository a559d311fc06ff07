using System.Diagnostics.CodeAnalysis;

using Codice.CM.Common;

using WebAdmin.WorkbenchApi.Controllers.Models.Requests;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class ValidateCreateProjectRequest
    {
        /// <summary>
        /// A project needs a body and a name that is a valid repository name. Guid is optional.
        /// </summary>
        internal static bool HasError(
            CreateProjectRequest request,
            [NotNullWhen(true)] out string errorMessage)
        {
            errorMessage = null;

            if (request == null)
            {
                errorMessage = "Missing create project request";
                return true;
            }

            if (string.IsNullOrWhiteSpace(request.Name))
            {
                errorMessage = "Name is required";
                return true;
            }

            // '/' separates the project from its workbenches in workbench names, so a project
            // name cannot hold it.
            if (request.Name.IndexOfAny(InvalidChars.ForRepositoryNames) != -1
                || request.Name.Contains('/'))
            {
                errorMessage = "Name cannot contain any of the following characters: "
                    + string.Join(',', InvalidChars.ForRepositoryNames) + ",/";
                return true;
            }

            return false;
        }
    }
}
