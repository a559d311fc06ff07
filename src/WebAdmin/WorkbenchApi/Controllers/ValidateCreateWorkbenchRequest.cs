/*
 * Validates a create workbench request in order: the request is present, the name is present, the
 * name is free of repository-invalid characters and '/', and any VCS link has a repository.
 */
using System.Diagnostics.CodeAnalysis;

using Codice.CM.Common;

using WebAdmin.WorkbenchApi.Controllers.Models.Requests;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class ValidateCreateWorkbenchRequest
    {
        /// <summary>
        /// The name is the workbench's short name: the project prefix is added by the job. A VCS
        /// link needs its repository.
        /// </summary>
        internal static bool IsValid(
            CreateWorkbenchRequest request,
            [NotNullWhen(false)] out string errorMessage)
        {
            // Each false return sets a message first, as NotNullWhen(false) promises; a true
            // return leaves it null.
            errorMessage = null;

            if (request == null)
            {
                errorMessage = "Missing create workbench request";
                return false;
            }

            if (string.IsNullOrWhiteSpace(request.Name))
            {
                errorMessage = "Name is required";
                return false;
            }

            if (request.Name.IndexOfAny(InvalidChars.ForRepositoryNames) != -1
                || request.Name.Contains('/'))
            {
                errorMessage = "Name cannot contain any of the following characters: "
                    + string.Join(',', InvalidChars.ForRepositoryNames) + ",/";
                return false;
            }

            // Any one of the three fields counts as a link, e.g. a VcsConnectionId alone still
            // requires VcsRepository.
            bool bHasVcsLink = request.VcsType.HasValue
                || !string.IsNullOrEmpty(request.VcsRepository)
                || request.VcsConnectionId.HasValue;

            if (!bHasVcsLink)
                return true;

            // A whitespace-only repository counts as a link above but fails here.
            if (string.IsNullOrWhiteSpace(request.VcsRepository))
            {
                errorMessage = "VcsRepository is required to link a VCS";
                return false;
            }

            return true;
        }
    }
}
