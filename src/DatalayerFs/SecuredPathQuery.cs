/*
 * Serves secured-path queries for a repository from its secured-paths file. Most lookups read
 * every row, convert each one into a SecuredPathInfo with the owner resolved through the
 * SeidCache, and then filter in memory with SecuredPathInfoFilter. Lookups by id read only the
 * first matching row. FindExtendedSecuredPaths instead pushes a generic condition down to the
 * reader, pages the result, and fills in branch names for each path with one batched resolver
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Data.Security;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    internal class SecuredPathQuery : ISecuredPathQuery
    {
        internal SecuredPathQuery(StorageFiles storageFiles, SeidCache seidCache)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
        }

        IList<SecuredPathInfo> ISecuredPathQuery.GetAllSecuredPaths(uint orgId, RepId repId)
        {
            return GetAllSecuredPaths(orgId, repId, mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// Loads every path and leaves the matching on path and tag to the filter.
        /// </summary>
        IList<SecuredPathInfo> ISecuredPathQuery.GetSecuredPath(uint orgId, RepId repId, string path, string tag)
        {
            List<SecuredPathInfo> securedPathInfoList = GetAllSecuredPaths(
                orgId, repId, mStorageFiles, mSeidCache);

            return SecuredPathInfoFilter.GetSecuredPaths(
                path, tag, false, securedPathInfoList);
        }

        IList<SecuredPathInfo> ISecuredPathQuery.GetRelatedSecuredPaths(uint orgId, RepId repId, long branchId, bool bIgnoreCase, string path)
        {
            List<SecuredPathInfo> securedPathInfoList = GetAllSecuredPaths(
                orgId, repId, mStorageFiles, mSeidCache);

            return SecuredPathInfoFilter.GetRelatedSecuredPaths(
                branchId, bIgnoreCase, path, securedPathInfoList);
        }

        IList<SecuredPathInfo> ISecuredPathQuery.GetRelatedSecuredPaths(uint orgId, RepId repId, long branchId)
        {
            List<SecuredPathInfo> securedPathInfoList = GetAllSecuredPaths(
                orgId, repId, mStorageFiles, mSeidCache);

            return SecuredPathInfoFilter.GetRelatedSecuredPaths(
                branchId, securedPathInfoList);
        }

        /// <summary>
        /// Both lookups by id give the same result, with the id narrowed to int.
        /// </summary>
        SecuredPathInfo ISecuredPathQuery.LoadSecuredPath(uint orgId, RepId repId, long securePathId)
        {
            return GetSecuredPath(
                orgId, repId, (int)securePathId, mStorageFiles, mSeidCache);
        }

        SecuredPathInfo ISecuredPathQuery.GetSecuredPath(uint orgId, RepId repId, long securePathId)
        {
            return GetSecuredPath(
                orgId, repId, (int)securePathId, mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// Builds a row condition from the generic condition, with each predicate translated by
        /// SecuredPathFindConditionBuilder, so the reader returns only matching rows.
        /// </summary>
        internal List<ExtendedSecuredPathInfo> FindExtendedSecuredPaths(
            uint orgId, RepId repId, GenericCondition genericCondition,
            uint paginationLimit, uint paginationOffset, BranchNameResolver.IDataProvider branchNameProvider)
        {
            IFindCondition<SecuredPathRow> findCondition = GenericConditionBuilder<SecuredPathRow>
                .BuildFindCondition(genericCondition,
                    predicate => SecuredPathFindConditionBuilder.BuildFromPredicate(orgId, repId, predicate, mStorageFiles));
             
            List<SecuredPathRow> securedPaths = SecuredPathReader.Read(
                findCondition, mStorageFiles.GetRepositorySecuredPathsFile(orgId, repId));

            // Paging runs only when either value is non-zero. The offset skips rows, and a limit
            // of 0 means no limit. Example: offset 10 with limit 0 keeps everything after the
            // first ten rows; offset 0 with limit 5 keeps the first five.
            if (paginationLimit != 0 || paginationOffset != 0)
            {
                IEnumerable<SecuredPathRow> query = securedPaths.Skip((int)paginationOffset);

                if (paginationLimit > 0)
                {
                    query = query.Take((int)paginationLimit);
                }

                securedPaths = query.ToList();
            }

            List<ExtendedSecuredPathInfo> extendedSecuredPathInfos =
                SecuredPathInfoBuilder.BuildSecuredPathInfoList<ExtendedSecuredPathInfo>(
                    orgId, repId, securedPaths, mSeidCache);

            // Runs after paging, so names are resolved only for the rows actually returned.
            SolveAllBranchNames(
                orgId, repId, extendedSecuredPathInfos, branchNameProvider);

            return extendedSecuredPathInfos;
        }

        static List<SecuredPathInfo> GetAllSecuredPaths(
            uint orgId, RepId repId, StorageFiles storageFiles, SeidCache seidCache)
        {
            List<SecuredPathRow> rows = SecuredPathReader.ReadAll(
                storageFiles.GetRepositorySecuredPathsFile(orgId, repId));

            List<SecuredPathInfo> infos = new List<SecuredPathInfo>();
            for (int i = 0; i < rows.Count; i++)
            {
                SecuredPathRow row = rows[i];
                infos.Add(
                    SecuredPathInfoBuilder.BuildSecuredPathInfo<SecuredPathInfo>(
                        orgId, repId, ref row, seidCache));
            }

            return infos;
        }

        /// <summary>
        /// Returns null when no row has the id, which the reader signals by returning
        /// SecuredPathRow.Empty.
        /// </summary>
        static SecuredPathInfo GetSecuredPath(
            uint orgId, RepId repId, int securedPathId, StorageFiles storageFiles, SeidCache seidCache)
        {
            SecuredPathRow securedPath = SecuredPathReader.ReadFirst(
                new FindBySecuredPathId(securedPathId),
                storageFiles.GetRepositorySecuredPathsFile(orgId, repId));

            if (securedPath.Equals(SecuredPathRow.Empty))
            {
                return null;
            }

            return SecuredPathInfoBuilder.BuildSecuredPathInfo<SecuredPathInfo>(
                orgId, repId, ref securedPath, seidCache);
        }

        /// <summary>
        /// Gathers the branch ids of all paths, repeats included, so the resolver is called once
        /// for the whole list. The resulting id-to-name map is then shared by every path.
        /// </summary>
        static void SolveAllBranchNames(
            uint orgId,
            RepId repId,
            List<ExtendedSecuredPathInfo> securedPaths,
            BranchNameResolver.IDataProvider branchNameProvider)
        {
            List<long> brIds = [];
            foreach (var securedPath in securedPaths)
            {
                brIds.AddRange(securedPath.BrIds);
            }

            var brNames = BranchNameResolver.GetFullBranchNamesByBrId(orgId, repId, brIds, branchNameProvider);

            // assign names
            foreach (var securedPath in securedPaths)
            {
                SolveAllBranchNames(securedPath, brNames);
            }
        }

        /// <summary>
        /// Fills BrNames in step with BrIds. If any id has no name, both arrays are rebuilt without
        /// those positions and keep their order. Example: BrIds [3, 8, 9] with names only for 3 and
        /// 9 ends as BrIds [3, 9] with their two names.
        /// </summary>
        static void SolveAllBranchNames(ExtendedSecuredPathInfo securedPath, Dictionary<long, string> branchNames)
        {
            securedPath.BrNames = new string[securedPath.BrIds.Length];
            bool hasMissingBranchNames = false;
            for (var i = 0; i < securedPath.BrIds.Length; i++)
            {
                if (!branchNames.TryGetValue(securedPath.BrIds[i], out string name))
                {
                    name = null;
                    hasMissingBranchNames = true;
                }
                securedPath.BrNames[i] = name;
            }

            // When every id resolved, the arrays stay exactly as filled.
            if (!hasMissingBranchNames)
            {
                return;
            }

            var validBrIds = new List<long>();
            var validBrNames = new List<string>();
            for (var i = 0; i < securedPath.BrNames.Length; i++)
            {
                var name = securedPath.BrNames[i];
                if (name != null)
                {
                    validBrNames.Add(name);
                    validBrIds.Add(securedPath.BrIds[i]);
                }
            }

            securedPath.BrIds = validBrIds.ToArray();
            securedPath.BrNames = validBrNames.ToArray();
        }

        StorageFiles mStorageFiles;
        SeidCache mSeidCache;
    }
}
