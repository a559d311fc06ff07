/*
 * Adapters that implement the operation interfaces needed by the Git sync and Git server code by
 * forwarding each call to server-side queries, handlers and stores. Most classes capture a RepId
 * in their constructor and pass it, with a leading 0, on every call. The two check-in methods wrap
 * their write in an explicit transaction that is committed on success and rolled back on any
 * exception. Markers and branches created here get the everybody security identifier, except where
 * an owner string is turned into an SEID.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common.Tree;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.Utils;

namespace Codice.GitRepo.PlasticRepoImpl
{
    using GitDataUploader = Codice.Client.BaseCommands.Sync.Pull.Data.GitDataUploader;
    using GitTagPuller = Codice.Client.BaseCommands.Sync.GitTagPuller;
    using GitBranchReferenceMapper = Codice.Client.BaseCommands.Sync.GitBranchReferenceMapper;
    using PlasticRevisionTreeRetriever = Codice.Client.BaseCommands.Sync.Pull.Trees.PlasticRevisionTreeRetriever;
    using BranchHeadsUpdater = Codice.Client.BaseCommands.Sync.BranchHeadsUpdater;
    using GitChangesetPuller = Codice.Client.BaseCommands.Sync.GitChangesetPuller;
    using TreeLoader = Codice.Client.BaseCommands.Import.TreeLoader;

    /// <summary>
    /// Supplies blocks of fresh object ids in this repository to the Git data uploader.
    /// </summary>
    internal class DataUploaderOperations : GitDataUploader.IPlasticOperations
    {
        internal DataUploaderOperations(RepId repId)
        {
            mRepId = repId;
        }

        List<long> GitDataUploader.IPlasticOperations.GetNewRepositoryIds(int size)
        {
            // The size argument is passed straight through as the number of ids requested.
            return DataQueryFactory.Get().GetNextRepositoryObjectIds(
                0,
                mRepId,
                size);
        }

        readonly RepId mRepId;
    }

    /// <summary>
    /// Looks up markers, creates them and links them to changesets on behalf of the Git tag puller.
    /// </summary>
    internal class TagPullerOperations : GitTagPuller.IPlasticOperations
    {
        internal TagPullerOperations(RepId repId)
        {
            mRepId = repId;
        }

        MarkerInfo GitTagPuller.IPlasticOperations.GetMarker(string name)
        {
            return DataQueryFactory.Get().FindMarkerByName(
                0,
                mRepId,
                name);
        }

        void GitTagPuller.IPlasticOperations.MarkChangeset(
            long markerId,
            long csetId)
        {
            MarkerHandler.DoMarkChangeset(
                0,
                mRepId,
                markerId,
                csetId);
        }

        /// <summary>
        /// Short overload: it sets an empty comment, passes 0 as the timestamp argument and uses
        /// the everybody SEID in both identity slots.
        /// </summary>
        MarkerInfo GitTagPuller.IPlasticOperations.CreateMarker(
            string name,
            long csetId)
        {
            MarkerInfo marker = new MarkerInfo();
            marker.RepId = mRepId;
            marker.Name = name;
            marker.Changeset = csetId;
            marker.Comment = string.Empty;

            return MarkerHandler.DoCreateMarker(
                0,
                mRepId,
                marker,
                0,
                SEIDConsts.EVERYBODY_SEID,
                SEIDConsts.EVERYBODY_SEID);
        }

        /// <summary>
        /// Full overload: the caller's comment and timestamp are kept, and the owner string becomes
        /// an SEID for the last argument. The other identity slot stays as everybody.
        /// </summary>
        MarkerInfo GitTagPuller.IPlasticOperations.CreateMarker(
            string name,
            long csetId,
            string comment,
            ulong timestamp,
            string owner)
        {
            MarkerInfo marker = new MarkerInfo();
            marker.RepId = mRepId;
            marker.Name = name;
            marker.Changeset = csetId;
            marker.Comment = comment;

            return MarkerHandler.DoCreateMarker(
                0,
                mRepId,
                marker,
                timestamp,
                SEIDConsts.EVERYBODY_SEID,
                new SEID(owner, false));
        }

        readonly RepId mRepId;
    }

    /// <summary>
    /// Passes the base changesets, heads and options unchanged to the item handler and returns its
    /// walk result.
    /// </summary>
    public class GitRepoCalculateChangesetWalk : IGitRepoCalculateChangesetWalk
    {
        ChangesetWalkResult IGitRepoCalculateChangesetWalk.Calculate(
            RepId repId,
            IList<long> baseCsets,
            IList<long> heads,
            ChangesetWalkOptions options)
        {
            return ItemHandler.DoGetUnlinkedFromBaseChangesets(
                0,
                repId, baseCsets, heads, options);
        }
    }

    public class GetPartialChangesetTree : GitMappingsCalculator.IGetPartialChangesetTree
    {
        TreeNode GitMappingsCalculator.IGetPartialChangesetTree.Get(RepId repId, long csetId)
        {
            return ItemHandler.DoGetPartialChangesetTree(
                0,
                repId, csetId, Constants.IMPLICIT_TRANSACTION);
        }
    }

    /// <summary>
    /// Build resolves the repository by name. When no repository matches, it returns null and
    /// repInfo is also null, so callers must check for null before using the result.
    /// </summary>
    public class RepositoryTranslatorOperationsBuilder : RepositoryTranslator.IPlasticOperationsBuilder
    {
        public RepositoryTranslator.IPlasticOperationsForRepo Build(
            RepositorySpec repSpec, out RepositoryInfo repInfo)
        {
            repInfo = RepositoryQueryFactory.Get().GetRepositoryInfoByName(
                0, repSpec.Name);

            if (repInfo == null)
                return null;

            // The returned operations are bound to this repository's id for every later changeset
            // lookup.
            return new RepositoryTranslatorOperations(repInfo.Id);
        }

        class RepositoryTranslatorOperations : RepositoryTranslator.IPlasticOperationsForRepo
        {
            internal RepositoryTranslatorOperations(RepId repId)
            {
                mRepId = repId;
            }

            ChangesetInfo RepositoryTranslator.IPlasticOperationsForRepo.GetChangesetFromCsetId(
                long csetId)
            {
                return DataQueryFactory.Get().FindChangesetByNumber(
                    0,
                    mRepId,
                    csetId,
                    Constants.IMPLICIT_TRANSACTION);
            }

            /// <summary>
            /// Lookup happens in two steps: the GUID is mapped to an object id, and then the
            /// changeset is loaded by that id.
            /// </summary>
            ChangesetInfo RepositoryTranslator.IPlasticOperationsForRepo.GetChangesetFromGuid(
                Guid csetGuid)
            {
                long csetId = DataQueryFactory.Get().GetObjectIdFromGuid(
                    0,
                    mRepId,
                    csetGuid,
                    ObjectType.ChangeSet);

                // A result of -1 from the GUID lookup means no changeset has that GUID, so null is
                // returned without the second query.
                if (csetId == -1)
                    return null;

                return DataQueryFactory.Get().FindChangesetByObjectId(
                    0,
                    mRepId,
                    csetId);
            }

            readonly RepId mRepId;
        }
    }

    /// <summary>
    /// Branch lookup and creation for mapping Git references onto branches of this repository.
    /// </summary>
    internal class BranchReferenceMapperOperations : GitBranchReferenceMapper.IPlasticOperations
    {
        internal BranchReferenceMapperOperations(RepId repId)
        {
            mRepId = repId;
        }

        BranchInfo GitBranchReferenceMapper.IPlasticOperations.GetBranch(string brName)
        {
            return BranchSearch.ByName(
                0, mRepId, brName,
                DataQueryFactory.Get());
        }

        /// <summary>
        /// The main branch is found through its well-known internal GUID, which is resolved to an
        /// object id before the branch info is loaded.
        /// </summary>
        BranchInfo GitBranchReferenceMapper.IPlasticOperations.GetMainBranch()
        {
            long mainBranchId = DataQueryFactory.Get().GetObjectIdFromGuid(
                0,
                mRepId,
                InternalGuids.MainBranch,
                ObjectType.Branch);

            return BranchHandler.DoGetBranchInfo(
                0,
                mRepId,
                mainBranchId,
                Constants.IMPLICIT_TRANSACTION);
        }

        BranchInfo GitBranchReferenceMapper.IPlasticOperations.CreateBranch(string brName, long parentBranchId, long csetId)
        {
            // Creates the branch at csetId under parentBranchId, with an empty GUID and comment,
            // everybody SEIDs, and "GitServer" as the last argument.
            return BranchHandler.DoCreateBranch(0,
                mRepId, csetId, brName, parentBranchId, Guid.Empty,
                string.Empty, 0, SEIDConsts.EVERYBODY_SEID, SEIDConsts.EVERYBODY_SEID,
                "GitServer");
        }

        List<BranchInfo> GitBranchReferenceMapper.IPlasticOperations.GetAllBranches()
        {
            return DataQueryFactory.Get().GetBranchInfoList(
                0, mRepId);
        }

        readonly RepId mRepId;
    }

    public class GitRepoFindQuery : IGitRepoFindQuery
    {
        object IGitRepoFindQuery.ExecuteSimpleQuery(
            RepId repId, Query query)
        {
            return DataQueryFactory.Get().GetObjectsForRepositoryQuery(
                0, repId, query);
        }
    }

    internal class PlasticRevisionTreeRetrieverOperations : PlasticRevisionTreeRetriever.IPlasticOperations
    {
        internal PlasticRevisionTreeRetrieverOperations(RepId repId)
        {
            mRepId = repId;
        }

        /// <summary>
        /// The revision's tree is fetched first and is then adjusted according to the given options
        /// before it is returned.
        /// </summary>
        TreeNode PlasticRevisionTreeRetriever.IPlasticOperations.GetChangesetTreeForRevision(
            long revId, TreeOptions options)
        {
            return AdjustTree.ForOptions(
                ItemHandler.GetTreeForRevision(
                    0,
                    mRepId, revId, Constants.IMPLICIT_TRANSACTION),
                options);
        }

        readonly RepId mRepId;
    }

    internal class BranchHeadsUpdaterOperations : BranchHeadsUpdater.IPlasticOperations
    {
        internal BranchHeadsUpdaterOperations(RepId repId)
        {
            mRepId = repId;
        }

        BranchInfo BranchHeadsUpdater.IPlasticOperations.GetBranch(string brName)
        {
            return BranchSearch.ByName(0, mRepId, brName, DataQueryFactory.Get());
        }

        /// <summary>
        /// The head is updated under the implicit transaction, not an explicit one.
        /// </summary>
        void BranchHeadsUpdater.IPlasticOperations.UpdateBranchHead(long branchId, long changesetId)
        {
            DataStoreFactory.Get().UpdateBranchHead(0, mRepId, branchId, changesetId, Constants.IMPLICIT_TRANSACTION);
        }

        List<ChangesetInfo> BranchHeadsUpdater.IPlasticOperations.GetNotMergedHeadsOnBranch(long branchId)
        {
            return ItemHandler.DoGetNotMergedHeadsOnBranch(0, mRepId, branchId);
        }

        readonly RepId mRepId;
    }

    internal class GitChangesetPullerOperations : GitChangesetPuller.IPlasticOperations
    {
        internal GitChangesetPullerOperations(RepId repId)
        {
            mRepId = repId;
        }

        /// <summary>
        /// Checks in a changed node tree on branch brId. The result carries both the resulting tree
        /// and the created changeset id.
        /// </summary>
        CheckInResult GitChangesetPuller.IPlasticOperations.Checkin(
            CheckinSource ciSource, ChangedNode changedNode,
            string commitId, long brId, string owner)
        {
            CheckinTreeResult res;

            // The transaction is created before the try block so that the catch can always roll
            // back the same id.
            Guid transactionId = TransactionManager.Get().Explicit.Create();

            try
            {
                res = Codice.CM.Server.Checkin.CheckinOperation.Run(
                     0,
                     mRepId,
                     brId,
                     changedNode,
                     ciSource,
                     CheckinOptions.IgnoreUnchangedContent | CheckinOptions.PreserveMovedAndRenamedBranches,
                     false,
                     false,
                     new SEID(owner, false),
                     transactionId,
                     SEIDConsts.EVERYBODY_SEID,
                     string.Empty,
                     Codice.CM.Server.Settings.StoreOrganizationSettingsService.Get()
                 );

                // The commit runs only after Run returns. If Run or the commit itself throws,
                // control reaches the rollback.
                TransactionManager.Get().Explicit.Commit(transactionId);
            }
            catch
            {
                TransactionManager.Get().Explicit.Rollback(transactionId);
                // Rethrowing keeps the original exception for the caller after the rollback.
                throw;
            }

            CheckInResult result = new CheckInResult();
            result.Tree = res.ResultTree;
            result.CreatedChangesetId = res.CreatedChangesetId;

            return result;
        }

        /// <summary>
        /// This overload checks in starting from an existing root revision id instead of a changed
        /// node. Only CreatedChangesetId is filled in, and Tree keeps its default value.
        /// </summary>
        CheckInResult GitChangesetPuller.IPlasticOperations.Checkin(
            CheckinSource ciSource,
            long rootRevId,
            string commitId,
            long brId,
            string owner)
        {
            CheckinTreeResult res;

            Guid transactionId = TransactionManager.Get().Explicit.Create();

            try
            {
                res = Codice.CM.Server.Checkin.CheckinOperation.Run(
                     0,
                     mRepId,
                     brId,
                     rootRevId,
                     ciSource,
                     CheckinOptions.IgnoreUnchangedContent | CheckinOptions.PreserveMovedAndRenamedBranches,
                     new SEID(owner, false),
                     transactionId,
                     SEIDConsts.EVERYBODY_SEID
                );

                TransactionManager.Get().Explicit.Commit(transactionId);
            }
            catch
            {
                TransactionManager.Get().Explicit.Rollback(transactionId);
                throw;
            }

            CheckInResult result = new CheckInResult();
            result.CreatedChangesetId = res.CreatedChangesetId;

            return result;
        }

        void GitChangesetPuller.IPlasticOperations.ResetRepositoryDate(long utcTicks)
        {
            // Example: ticks for 10:00:00 UTC give a repository date of 09:59:00.
            DateTime ciDate = new DateTime(utcTicks).AddMinutes(-1.0);

            // The time needed to create the new cset, the new brandh and apply the owner should
            // be under 1 min so we don't have an extra safety margin due to clocks skew.
            // This skew could be a risk IF the date was set in the fuutre. But this covers
            // the regular use case because git changesets are waaaay in the past (plus the local
            // server time is always an option for other services that would need it.
            RepositoryStoreFactory.Get().ResetRepositoryDate(
                0, mRepId, ciDate);
        }

        readonly RepId mRepId;
    }

    /// <summary>
    /// Repository listing, lookup by name, hash algorithm query and access check, all scoped by
    /// mOrgId.
    /// </summary>
    public class GitRepoRepositories : IGitRepoRepositories
    {
        RepositoryInfo[] IGitRepoRepositories.GetRepositoryList()
        {
            // Only repositories of type VCS are listed.
            return RepositoryQueryFactory.Get().GetAllRepositories(
                mOrgId, RepositoryType.VCS).ToArray();
        }

        RepositoryInfo IGitRepoRepositories.GetRepositoryInfo(string name)
        {
            return RepositoryQueryFactory.Get().GetRepositoryInfoByName(
                mOrgId, name);
        }

        HashAlgorithmType IGitRepoRepositories.GetRepositoryHashAlgorithm(RepId repId)
        {
            return GetRepositoryHashingAlgorithm.Get(mOrgId, repId);
        }

        /// <summary>
        /// The checks run in order: a missing repository gives NotFound, lacking view permission
        /// gives Unauthorized, and otherwise the result is Ok. Because existence is checked first,
        /// an unknown name reports NotFound whatever the user's rights are.
        /// </summary>
        RepositoryAccessResult IGitRepoRepositories.CheckRepositoryAccess(string name, SEID user)
        {
            RepositoryInfo repInfo = RepositoryQueryFactory.Get().GetRepositoryInfoByName(
                mOrgId, name);

            if (repInfo == null)
                return RepositoryAccessResult.NotFound;

            if (!SecurityManager.SecurityFactory.GetCheckPermission(mOrgId).CheckRepositoryPermission(
                    mOrgId, repInfo.Id, Permissions.view, user, string.Empty))
                return RepositoryAccessResult.Unauthorized;

            return RepositoryAccessResult.Ok;
        }

        readonly uint mOrgId;
    }

    internal class TreeLoaderOperations : TreeLoader.IPlasticOperations
    {
        internal TreeLoaderOperations(RepId repId)
        {
            mRepId = repId;
        }

        TreeNode TreeLoader.IPlasticOperations.GetChangesetTree(
            long csetId, string cmPath, TreeOptions options)
        {
            return ItemHandler.SolveChangesetTree(
                0,
                mRepId, csetId, cmPath, options, Constants.IMPLICIT_TRANSACTION);
        }

        readonly RepId mRepId;
    }

    public class ValidateUserForGitServer : ValidateUser.IValidate
    {
        /// <summary>
        /// Returns whatever SEID the security user service resolves for these credentials, together
        /// with the assembly version value.
        /// </summary>
        SEID ValidateUser.IValidate.Validate(string user, string password)
        {
            return SecurityManager.SecurityFactory.GetUser(0).GetSeid(
                user, password, mAssemblyVersion);
        }

        /// <summary>
        /// Computed once by the static initializer as the MinorRevision of this assembly's version,
        /// that is, the low 16 bits of its revision number, and reused on every validation.
        /// </summary>
        static short mAssemblyVersion =
            typeof(ValidateUserForGitServer).Assembly.GetName().Version.MinorRevision;
    }
}
