/*
 * Adapters that let XlinkBranchExpander read branches, create branches and read changesets on the
 * server during merge-to. The branch adapters bind organization, transaction, user and client
 * machine at construction and forward each call to IServerBranchHandler. The changeset adapter
 * keeps only organization and transaction and queries the data layer directly.
 * MergeTo.SolveXlinkBranchInfo creates a fresh set of them for each expansion.
 */
using System;

using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Data;

namespace Codice.CM.Server.Merge
{
    internal class MergeToBranchExpansionCreateBranch : XlinkBranchExpander.ICreateBranch
    {
        internal MergeToBranchExpansionCreateBranch(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerBranchHandler branchHandler)
        {
            mOrgId = orgId;
            mTrId = trId;
            mUser = user;
            mClientMachine = clientMachine;
            mBranchHandler = branchHandler;
        }

        BranchInfo XlinkBranchExpander.ICreateBranch.Create(BranchInfo branchInfo)
        {
            // The cast on null picks the CreateBranch overload whose second parameter is a SEID.
            return mBranchHandler.CreateBranch(
                mOrgId, branchInfo, (SEID)null, mTrId, mUser, mClientMachine);
        }

        readonly uint mOrgId;
        readonly Guid mTrId;
        readonly SEID mUser;
        readonly string mClientMachine;
        readonly IServerBranchHandler mBranchHandler;
    }

    internal class MergeToBranchExpansionGetBranchInfo : XlinkBranchExpander.IGetBranchInfo
    {
        internal MergeToBranchExpansionGetBranchInfo(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerBranchHandler branchHandler)
        {
            mOrgId = orgId;
            mTrId = trId;
            mUser = user;
            mClientMachine = clientMachine;
            mBranchHandler = branchHandler;
        }

        /// <summary>
        /// The three lookups differ only in the key used, GUID, numeric id or full name. Each goes
        /// through the same bound context.
        /// </summary>
        BranchInfo XlinkBranchExpander.IGetBranchInfo.ByGuid(RepId repId, Guid branchGuid)
        {
            return mBranchHandler.GetBranchInfo(
                mOrgId, repId, branchGuid, mTrId, mUser, mClientMachine);
        }

        BranchInfo XlinkBranchExpander.IGetBranchInfo.ById(RepId repId, long branchId)
        {
            return mBranchHandler.GetBranchInfo(
                mOrgId, repId, branchId, mTrId, mUser, mClientMachine);
        }

        BranchInfo XlinkBranchExpander.IGetBranchInfo.ByName(RepId repId, string fullBranchName)
        {
            return mBranchHandler.GetBranchInfoByName(
                mOrgId, repId, fullBranchName, mTrId, mUser, mClientMachine);
        }

        readonly uint mOrgId;
        readonly Guid mTrId;
        readonly SEID mUser;
        readonly string mClientMachine;
        readonly IServerBranchHandler mBranchHandler;
    }

    internal class MergeToBranchExpansionGetChangesetInfo : XlinkBranchExpander.IGetChangesetInfo
    {
        internal MergeToBranchExpansionGetChangesetInfo(uint orgId, Guid trId)
        {
            mOrgId = orgId;
            mTrId = trId;
        }

        ChangesetInfo XlinkBranchExpander.IGetChangesetInfo.GetChangesetById(RepId repId, long changesetId)
        {
            // Reads through the data layer with the stored transaction, not through a handler, so
            // user and client machine are not needed.
            return DataQueryFactory.Get().FindChangesetByNumber(
                mOrgId, repId, changesetId, mTrId);
        }

        ChangesetInfo XlinkBranchExpander.IGetChangesetInfo.GetParentChangesetForBranch(RepId repId, long branchId)
        {
            // The parent-changeset query is keyed by branch GUID, so the numeric branch id is
            // converted first.
            Guid branchGUID = DataQueryFactory.Get().GetGuidFromObjectId(
                mOrgId, repId, branchId, ObjectType.Branch);

            return DataQueryFactory.Get().GetParentChangesetForBranch(
                mOrgId, repId, branchGUID);
        }

        readonly uint mOrgId;
        readonly Guid mTrId;
    }
}
