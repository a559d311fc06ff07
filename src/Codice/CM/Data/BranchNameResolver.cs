/*
 * Turns branch names into full slash-separated paths by walking each branch's chain of parents.
 * The public entry points first build an id lookup with GetInvolvedBranchesById, which keeps
 * asking the data provider for parents it has not seen until none are missing. They then call
 * ResolveBranchName on each branch, which recurses up to the root and memoizes every path in a
 * per-call cache. A parent id of -1 marks a root branch.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public static class BranchNameResolver
    {
        /// <summary>
        /// Replaces the BranchName of every non-null item with its full path; items must implement
        /// IBranchNameResolverData or the foreach cast throws. Each branch is cached before its
        /// name is replaced, so a branch met later as someone's parent is read from the cache and
        /// is not prefixed twice.
        /// </summary>
        public static void ResolveBranchNames(
            uint orgId,
            RepId repId,
            IList branches,
            BranchNameResolver.IDataProvider brNamesDataProvider)
        {
            Dictionary<long, IBranchNameResolverData> branchesById =
                GetInvolvedBranchesById(orgId, repId, branches, brNamesDataProvider);
            Dictionary<long, string> fullNamesByIdCache = new Dictionary<long, string>();

            foreach (IBranchNameResolverData branch in branches)
            {
                if (branch == null)
                    continue;

                branch.BranchName = ResolveBranchName(branch, branchesById, fullNamesByIdCache);
            }
        }

        /// <summary>
        /// Throws BR_NOT_FOUND when the provider returns no data for brId; ResolveBranchName throws
        /// the same when an ancestor cannot be found.
        /// </summary>
        public static string GetFullBranchName(
            uint orgId,
            RepId repId,
            long brId,
            BranchNameResolver.IDataProvider brNamesDataProvider)
        {
            long[] brIds = new long[] { brId };

            Dictionary<long, string> fullBranchNameByBrId = GetFullBranchNamesByBrId(
                orgId, repId, brIds, brNamesDataProvider);

            string brFullName;
            if (fullBranchNameByBrId.TryGetValue(brId, out brFullName))
            {
                return brFullName;
            }

            throw new CmException("BR_NOT_FOUND", brId);
        }

        /// <summary>
        /// Leaves BranchName untouched and returns the resolution cache itself, so the map also
        /// holds the paths of every ancestor visited; ids the provider did not return are absent.
        /// </summary>
        public static Dictionary<long, string> GetFullBranchNamesByBrId(
            uint orgId,
            RepId repId,
            ICollection<long> brIds,
            BranchNameResolver.IDataProvider brNamesDataProvider)
        {
            List<IBranchNameResolverData> branches =
                brNamesDataProvider.GetBranchNameResolverDatas(orgId, repId, brIds);

            Dictionary<long, IBranchNameResolverData> branchesById =
                GetInvolvedBranchesById(orgId, repId, branches, brNamesDataProvider);

            Dictionary<long, string> fullNamesByIdCache = new Dictionary<long, string>();

            foreach (IBranchNameResolverData branch in branches)
            {
                ResolveBranchName(branch, branchesById, fullNamesByIdCache);
            }

            return fullNamesByIdCache;
        }

        /// <summary>
        /// A root gives "/" + name and any other branch gives its parent's path + "/" + name, e.g.
        /// root main (parent -1) gives /main and its child task1 gives /main/task1. Throws
        /// BR_NOT_FOUND with the child's id when the parent was never loaded.
        /// </summary>
        static string ResolveBranchName(
             IBranchNameResolverData br,
             Dictionary<long, IBranchNameResolverData> branchesById,
             Dictionary<long, string> fullNamesByIdCache)
        {
            string result;
            if (fullNamesByIdCache.TryGetValue(br.BranchId, out result))
            {
                return result;
            }

            if (br.ParentBranchId == -1)
            {
                result = "/" + br.BranchName;
                fullNamesByIdCache[br.BranchId] = result;
                return result;
            }

            IBranchNameResolverData parentBr;
            if (!branchesById.TryGetValue(br.ParentBranchId, out parentBr))
            {
                throw new CmException("BR_NOT_FOUND", br.BranchId);
            }

            result = ResolveBranchName(parentBr, branchesById, fullNamesByIdCache) +
                     "/" + br.BranchName;
            fullNamesByIdCache[br.BranchId] = result;
            return result;
        }

        /// <summary>
        /// Each round only looks at the parents of the batch just fetched, so a parent the provider
        /// does not return is not requested again, and the loop stops once a batch brings no
        /// unknown parents.
        /// </summary>
        static Dictionary<long, IBranchNameResolverData> GetInvolvedBranchesById(
            uint orgId,
            RepId repId,
            IList branches,
            BranchNameResolver.IDataProvider brNamesDataProvider)
        {
            Dictionary<long, IBranchNameResolverData> result = new Dictionary<long, IBranchNameResolverData>();

            AddBranchesToCache(branches, result);

            Dictionary<long, object> missingBrIds = FindMissingParents(branches, result);
            while (missingBrIds.Count > 0)
            {
                List<IBranchNameResolverData> missingBranches =
                    brNamesDataProvider.GetBranchNameResolverDatas(orgId, repId, missingBrIds.Keys);

                AddBranchesToCache(missingBranches, result);

                missingBrIds = FindMissingParents(missingBranches, result);
            }

            return result;
        }

        /// <summary>
        /// Collects distinct parent ids that are neither roots nor already loaded; the dictionary
        /// serves only as a set, with null values.
        /// </summary>
        static Dictionary<long, object> FindMissingParents(
            IList branches,
            Dictionary<long, IBranchNameResolverData> branchesById)
        {
            Dictionary<long, object> missingBrIds = new Dictionary<long, object>();

            foreach (IBranchNameResolverData branch in branches)
            {
                if (branch == null)
                    continue;

                if (branch.ParentBranchId == -1)
                    continue;

                if (branchesById.ContainsKey(branch.ParentBranchId))
                    continue;

                if (missingBrIds.ContainsKey(branch.ParentBranchId))
                    continue;

                missingBrIds.Add(branch.ParentBranchId, null);
            }

            return missingBrIds;
        }

        /// <summary>
        /// A repeated id keeps the last branch seen.
        /// </summary>
        static void AddBranchesToCache(
            IList branches, Dictionary<long, IBranchNameResolverData> branchesById)
        {
            foreach (IBranchNameResolverData branch in branches)
            {
                if (branch == null)
                    continue;

                branchesById[branch.BranchId] = branch;
            }
        }

        /// <summary>
        /// The name has a setter so ResolveBranchNames can replace it with the full path.
        /// </summary>
        public class Data : IBranchNameResolverData
        {
            public Data(long brId, long parentId, string name)
            {
                mId = brId;
                mParentId = parentId;
                mName = name;
            }

            public long BranchId
            {
                get { return mId;}
            }

            public long ParentBranchId
            {
                get { return mParentId;}
            }

            public string BranchName
            {
                get { return mName; }
                set { mName = value; }
            }

            long mId;
            long mParentId;
            string mName;
        }

        /// <summary>
        /// GetInvolvedBranchesById calls this once for the starting ids and once per missing-parent
        /// round.
        /// </summary>
        public interface IDataProvider
        {
            List<IBranchNameResolverData> GetBranchNameResolverDatas(
                uint orgId,
                RepId repId,
                ICollection<long> brIds);
        }
    }
}
