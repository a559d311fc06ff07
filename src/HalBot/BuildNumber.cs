using System;
using System.Globalization;
using System.Threading.Tasks;

using Codice.CM.Server.Devops;

namespace HalBot
{
    /// <summary>
    /// Build numbers are dotted numbers (such as "11.0.16.8123") kept in an attribute of the
    /// changesets of the main branch; the next one increments the last part.
    /// </summary>
    internal static class BuildNumber
    {
        /// <summary>
        /// The build number of the head of the branch; empty when the head has none.
        /// </summary>
        internal static async Task<string> GetLastBuildNumber(
            IRepositoryOperationsForMergebot repoApi,
            string repository,
            string branch,
            string buildNumberAttrName)
        {
            int head = await repoApi.GetBranchHead(
                repository, branch, System.Threading.CancellationToken.None);

            return await repoApi.GetChangesetAttributeValue(
                repository, head, buildNumberAttrName);
        }

        internal static string GetNextBuildNumber(string lastBuildNumber)
        {
            if (string.IsNullOrEmpty(lastBuildNumber))
                return "1";

            int lastDot = lastBuildNumber.LastIndexOf('.');
            string prefix = lastDot < 0 ? string.Empty : lastBuildNumber.Substring(0, lastDot + 1);
            string last = lastBuildNumber.Substring(lastDot + 1);

            long number;
            if (!long.TryParse(last, NumberStyles.None, CultureInfo.InvariantCulture, out number))
                throw new FormatException(string.Format(
                    "The build number '{0}' does not end in a number.", lastBuildNumber));

            return prefix + (number + 1).ToString(CultureInfo.InvariantCulture);
        }
    }
}
