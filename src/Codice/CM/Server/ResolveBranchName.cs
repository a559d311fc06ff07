/*
 * Turns a branch id into its full name, and falls back to the id as text when the query returns
 * null or empty.
 */
using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    internal static class ResolveBranchName
    {
        internal static string GetBranchName(
            uint orgId,
            RepId repId,
            long branchId)
        {
            string result = DataQueryFactory.Get()
                .GetFullBranchName(orgId, repId, branchId);

            if (string.IsNullOrEmpty(result))
                return branchId.ToString();

            return result;
        }
    }
}
