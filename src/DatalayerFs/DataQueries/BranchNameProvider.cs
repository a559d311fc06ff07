/*
 * Supplies branch name resolution with id, parent id and name for the requested branch ids, read
 * from the repository's branch and branch name storage files.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using static Codice.CM.Data.BranchNameResolver;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

using BranchNameResolverData = Codice.CM.Data.BranchNameResolver.Data;


namespace DatalayerFs.DataQueries
{
    class BranchNameProvider : IDataProvider
    {
        internal BranchNameProvider(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        List<IBranchNameResolverData> IDataProvider.GetBranchNameResolverDatas(
            uint orgId, RepId repId, ICollection<long> brIds)
        {
            List<BranchRow> branches = BranchReader.Read(
                new FindByBranchIds(brIds),
                mStorageFiles.GetRepositoryBranchesFile(orgId, repId));

            List<string> names = BranchQuery.GetBranchNames(
                branches, mStorageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            List<IBranchNameResolverData> result = new List<IBranchNameResolverData>();
            // Names come back one per branch row in the same order, so index i pairs each branch
            // id and parent id with its name.
            for (int i = 0; i < branches.Count; i++)
            {
                result.Add(new BranchNameResolverData(
                    branches[i].Id, branches[i].ParentId, names[i]));
            }

            return result;
        }

        StorageFiles mStorageFiles;
    }
}
