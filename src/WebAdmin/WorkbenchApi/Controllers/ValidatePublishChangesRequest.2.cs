/*
 * Checks the optional branch name of a publish request and, on failure, returns a message that the
 * caller sends back as a bad request. A null, empty or whitespace-only name passes unchecked.
 */
using System.Diagnostics.CodeAnalysis;
using WebAdmin.WorkbenchApi.Controllers.Models.Requests;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class ValidatePublishChangesRequest
    {
        internal static bool IsValid(PublishChangesRequest request, [NotNullWhen(false)] out string? errorMessage)
        {
            errorMessage = null;

            if (string.IsNullOrWhiteSpace(request.BranchName))
            {
                return true;
            }

            // A 101-character name fails; exactly 100 passes.
            if (request.BranchName.Length > MaxBranchNameLength)
            {
                errorMessage = "Branch name cannot be longer than 100 characters";
                return false;
            }

            foreach (char c in request.BranchName)
            {
                // For example, "fix:ui" or a name containing a tab fails.
                if (char.IsControl(c) || c == ':' || c == '?')
                {
                    errorMessage = "Branch name cannot contain control characters, ':' or '?'";
                    return false;
                }
            }

            return true;
        }

        const int MaxBranchNameLength = 100;
    }
}
