/*
 * Checks the optional branch name of a publish request before the publish job is queued, returning
 * false together with a user-facing message at the first rule the name breaks.
 */
using System.Diagnostics.CodeAnalysis;

using WebAdmin.WorkbenchApi.Controllers.Models.Requests;

namespace WebAdmin.WorkbenchApi.Controllers
{
    // Validates the PublishChangesRequest payload data
    internal static class ValidatePublishChangesRequest
    {
        internal static bool IsValid(
            PublishChangesRequest request,
            [NotNullWhen(false)] out string errorMessage)
        {
            // The out parameter must be assigned on every path, and it stays null on every true
            // return.
            errorMessage = null;

            // BranchName is optional.
            if (string.IsNullOrWhiteSpace(request.BranchName))
                return true;

            // A name of exactly 100 characters passes; 101 fails.
            if (request.BranchName.Length > 100)
            {
                errorMessage = "Branch name cannot be longer than 100 characters";
                return false;
            }

            // Stops at the first offending character, and the message names the whole forbidden
            // set rather than the character found.
            foreach (char c in request.BranchName)
            {
                if (char.IsControl(c)
                    || c == ':'
                    || c == '?')
                {
                    errorMessage = "Branch name cannot contain control characters, " +
                        "':' or '?'";
                    return false;
                }
            }

            return true;
        }
    }
}
