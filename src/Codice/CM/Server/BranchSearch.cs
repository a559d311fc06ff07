using System;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    /// <summary>
    /// Finds a branch by its full name ("/main/task"), one level at a time from the top-level
    /// branch down. Returns null when any level is missing.
    /// </summary>
    public static class BranchSearch
    {
        public static BranchInfo ByName(
            uint orgId, RepId repId, string branchName, IDataQuery query)
        {
            if (string.IsNullOrEmpty(branchName))
                return null;

            BranchInfo current = null;
            long parentId = -1;
            string fullName = string.Empty;

            foreach (string level in branchName.Split(
                new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                current = query.GetBranchByNameAndParent(orgId, repId, level, parentId);

                if (current == null)
                    return null;

                parentId = current.Id;
                fullName += "/" + level;
            }

            if (current != null)
                current.Name = fullName;

            return current;
        }
    }
}
