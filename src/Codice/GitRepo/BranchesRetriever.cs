/*
 * Loads every branch of a repository through a find query, and checks a branch list for repeated
 * names, throwing on the first repeat.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.GitRepo
{
    internal static class BranchesRetriever
    {
        internal static List<BranchInfo> GetBranches(
            RepId repId,
            IGitRepoFindQuery findQuery)
        {
            Query query = new Query();
            query.ObjectType = EnumQueryObjectType.Branch;
            // The result is cast to a non-generic IList and each element is cast to BranchInfo
            // during the foreach, so an element of any other type throws InvalidCastException.
            IList foundBranches = (IList)findQuery.ExecuteSimpleQuery(repId, query);

            List<BranchInfo> result = new List<BranchInfo>();

            foreach (BranchInfo branchInfo in foundBranches)
                result.Add(branchInfo);

            return result;
        }

        internal static void CheckDuplicatedBranches(
            List<BranchInfo> branches,
            string repName)
        {
            // Only the keys matter, so every value is null; the default string comparer treats
            // names that differ only in case as different branches.
            Dictionary<string, object> branchesDictionary = new Dictionary<string, object>();
            foreach (BranchInfo branch in branches)
            {
                if (branchesDictionary.ContainsKey(branch.Name))
                    throw new System.Exception(string.Format("The branch '{0}' is duplicated in the repository '{1}'. Please, keep just one.",branch.Name, repName));
                else
                    branchesDictionary.Add(branch.Name,null);
            }
        }
    }
}
