using System;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    /// <summary>
    /// Finds a branch by its full name ("/main/task1"), one level at a time from the top-level
    /// branch down. Returns null when any level is missing; the branch found carries its full
    /// name.
    /// </summary>
    public static class BranchSearch
    {
        public static BranchInfo ByName(
            uint orgId, RepId repId, string branchName, IDataQuery query)
        {
            if (string.IsNullOrEmpty(branchName))
                return null;

            string[] levels = branchName.Split(
                new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            BranchInfo current = null;
            long parentId = -1;

            foreach (string level in levels)
            {
                current = query.GetBranchByNameAndParent(orgId, repId, level, parentId);

                if (current == null)
                    return null;

                parentId = current.Id;
            }

            if (current != null)
                current.Name = "/" + string.Join("/", levels);

            return current;
        }
    }
}
