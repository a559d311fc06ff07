/*
 * Answers branch questions for the web API and performs branch changes within a repository,
 * optionally scoped to an organization. Lookups go through ObjectFinder and QueryBuilder. Writes
 * and paged listings call server handlers fetched from ServiceGarage inside
 * AuthenticatedCall.RunForOrganization, so they run under the caller's identity. Every BranchModel
 * returned is built by BuildBranchModel, which makes several further lookups per branch: owner
 * name, reviews, head changeset, child branches, changesets and deletability. A listing therefore
 * costs several round trips per item. Interface members without an organization pass an empty
 * string, and the only instance state is the name resolver shared by all calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using PlasticPipe.Server;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Controllers.Queries.Impl;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public class BranchesQuery : IBranchesQuery
    {
        /// <summary>
        /// Same check with an empty organization.
        /// </summary>
        bool IBranchesQuery.Exists(RepId repId, string branchName, SEID seid, PlasticMethodCall methodCall)
        {
            return ((IBranchesQuery)this).Exists(string.Empty, repId, branchName, seid, methodCall);
        }

        bool IBranchesQuery.Exists(string organization, RepId repId, string branchName, SEID seid, PlasticMethodCall methodCall)
        {
            // A null from the finder means the name is not present.
            BranchInfo branch = ObjectFinder.FindBranch(organization, repId, branchName, seid, methodCall);
            return branch != null;
        }

        bool IBranchesQuery.Exists(RepId repId, long? branchId, SEID seid, PlasticMethodCall methodCall)
        {
            return ((IBranchesQuery)this).Exists(string.Empty, repId, branchId, seid, methodCall);
        }

        /// <summary>
        /// Returns the ids that were not found, not the ones that exist. For example, ids [3, 5, 9]
        /// with 3 and 9 present returns [5], and an empty array means all exist.
        /// </summary>
        public long[] Exists(string organization, RepId repId, SEID seid, long[] branchIds, PlasticMethodCall methodCall)
        {
            Query query = QueryBuilder.BuildBranchIdsQuery(branchIds);
            IEnumerable<BranchInfo> branches = ObjectFinder.FindObjects<BranchInfo>(organization, repId, query, seid, methodCall);

            return branchIds.Where(branchId => branches.All(branch => branch.Id != branchId)).ToArray();
        }

        /// <summary>
        /// Names may carry a path, but only the last segment is queried. Missing names are then
        /// matched against branch.Name using the full input string. So "/main/task1" queries
        /// "task1" and counts as found only when some returned Name equals "/main/task1" exactly.
        /// branchIds receives the id of every branch the query returned.
        /// </summary>
        public string[] Exists(string organization, RepId repId, SEID seid, string[] branchNames, out long[] branchIds, PlasticMethodCall methodCall)
        {
            string[] branchNamesCleaned = branchNames.Select(s =>
            {
                string[] split = s.Split("/");
                return split[split.Length - 1];
            }).ToArray();

            Query query = QueryBuilder.BuildBranchNamesQuery(branchNamesCleaned);
            IEnumerable<BranchInfo> branches = ObjectFinder.FindObjects<BranchInfo>(organization, repId, query, seid, methodCall);

            string[] missing = branchNames.Where(branchName => branches.All(branch => branch.Name != branchName)).ToArray();

            branchIds = branches.Select(info => info.Id).ToArray();

            return missing;
        }

        /// <summary>
        /// A null id answers false without any lookup.
        /// </summary>
        bool IBranchesQuery.Exists(string organization, RepId repId, long? branchId, SEID seid, PlasticMethodCall methodCall)
        {
            if (!branchId.HasValue)
                return false;

            BranchInfo branch = ObjectFinder.FindBranch(organization, repId, branchId.Value, seid, methodCall);
            return branch != null;
        }

        IEnumerable<BranchModel> IBranchesQuery.GetAll(string organization, RepId repId, DateTime? start, DateTime? end, BranchQueryDateTarget dateTarget, SEID seid, SEID[] owners, PlasticMethodCall methodCall)
        {
            // GetDateFilterTargetObject decides whether start and end filter the branch date or
            // its changesets. Owners narrow the result when given.
            Query query = QueryBuilder.BuildDateIntervalQuerySelectingObject(EnumQueryObjectType.Branch, start, end, GetDateFilterTargetObject(dateTarget), owners);
            IEnumerable<BranchInfo> branches = ObjectFinder.FindObjects<BranchInfo>(organization, repId, query, seid, methodCall);
            // The Select is lazy, so the per-branch lookups in BuildBranchModel run only when the
            // caller enumerates; merge info and attribute values are left out.
            return branches.Select(branchInfo => BuildBranchModel(organization, repId, branchInfo, mSeidNameResolver, false, false, seid, methodCall));
        }

        ModelWithOffset<BranchModel> IBranchesQuery.GetAll(string organization, RepId repId, string search, uint nextOffset,
            uint previousOffset, uint limit, BranchOrderByType orderBy,
            OrderByDirection orderByDirection, DateTime? filterCreatedStart, DateTime? filterCreatedEnd,
            DateTime? filterChangesetsStart, DateTime? filterChangesetsEnd, string[] filterOwners, bool includeMergeInfo, bool hidden, SEID seid, PlasticMethodCall methodCall)
        {
            // A nonzero previousOffset means paging backwards and takes priority. For example,
            // next=40 with previous=0 queries from 40 going Next, while previous=20 queries from
            // 20 going Previous.
            uint appliedOffset = previousOffset != 0 ? previousOffset: nextOffset;
            // Owner names that do not resolve to a SEID are dropped silently, and a null filter
            // stays null.
            SEID[] ownerSeIds = filterOwners != null
                ? filterOwners.Select(name => mSeidNameResolver.ResolveSeidFromName(organization, name)).Where(ownerSeid => ownerSeid != null).ToArray()
                : null;
            Query query = QueryBuilder.BuildBranchesQuery(appliedOffset, limit, search, filterCreatedStart, filterCreatedEnd, filterChangesetsStart, filterChangesetsEnd, ownerSeIds, hidden, orderBy, orderByDirection);
            // The handler runs under the caller's context with the implicit transaction constant,
            // not an explicit transaction.
            QueryResultWithOffset queryResult = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
            {
                return GetItemHandler().ExecuteSimpleQueryWithOffsetResult(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId, query, previousOffset == 0 ? EnumQueryDirection.Next : EnumQueryDirection.Previous, Constants.IMPLICIT_TRANSACTION,
                    seid, CmEnvironment.MachineName);
            }, false);
            // The result arrives as a non-generic IList; any element that is not a BranchInfo
            // makes Cast throw when ToList enumerates.
            List<BranchInfo> branches = ((IList)queryResult.Result).Cast<BranchInfo>().ToList();
            // IsHidden and attribute values are not filled in for listed branches, unlike the
            // single-branch GetBranch overloads that take an organization.
            IEnumerable<BranchModel> branchModels = branches.Select(branchInfo => BuildBranchModel(organization, repId, branchInfo, mSeidNameResolver, includeMergeInfo, false, seid, methodCall));

            // The offset actually applied is handed back along with the query result so the caller
            // can page again.
            return new ModelWithOffset<BranchModel>(branchModels, queryResult, appliedOffset);
        }

        /// <summary>
        /// Any target other than Changeset falls back to the plain Date attribute.
        /// </summary>
        private static EnumQueryAttributeType GetDateFilterTargetObject(BranchQueryDateTarget dateTarget)
        {
            return dateTarget == BranchQueryDateTarget.Changeset
                ? EnumQueryAttributeType.BranchChangesets
                : EnumQueryAttributeType.Date;
        }

        /// <summary>
        /// No organization is used, and IsHidden is not set.
        /// </summary>
        BranchModel IBranchesQuery.GetBranch(RepId repId, int branchId, SEID seid, PlasticMethodCall methodCall)
        {
            BranchInfo branchInfo = ObjectFinder.FindBranch(repId, branchId, seid, methodCall);
            return BuildBranchModel(string.Empty, repId, branchInfo, mSeidNameResolver, false, false, seid, methodCall);
        }

        BranchModel IBranchesQuery.GetBranch(RepId repId, string branchName, SEID seid, PlasticMethodCall methodCall)
        {
            return ((IBranchesQuery)this).GetBranch(string.Empty, repId, branchName, false, false, seid, methodCall);
        }

        BranchModel IBranchesQuery.GetBranch(string organization, RepId repId, string branchName, bool includeMergeInfo, bool includeAttributeValues, SEID seid, PlasticMethodCall methodCall)
        {
            BranchInfo branchInfo = ObjectFinder.FindBranch(organization, repId, branchName, seid, methodCall);
            BranchModel branchModel = BuildBranchModel(organization, repId, branchInfo, mSeidNameResolver, includeMergeInfo, includeAttributeValues, seid, methodCall);
            // The hidden flag costs one more attribute lookup and is fetched only for a branch
            // that exists.
            if (branchModel != null)
                branchModel.IsHidden = GetHiddenAttribute(organization, repId, branchModel.Id, seid, methodCall);
            return branchModel;
        }

        BranchModel IBranchesQuery.GetBranch(string organization, RepId repId, long branchId, bool includeMergeInfo, bool includeAttributeValues, SEID seid, PlasticMethodCall methodCall)
        {
            BranchInfo branchInfo = ObjectFinder.FindBranch(organization, repId, branchId, seid, methodCall);
            BranchModel branchModel = BuildBranchModel(organization, repId, branchInfo, mSeidNameResolver, includeMergeInfo, includeAttributeValues, seid, methodCall);
            if (branchModel != null)
                branchModel.IsHidden = GetHiddenAttribute(organization, repId, branchId, seid, methodCall);
            return branchModel;
        }

        private static bool GetHiddenAttribute(string organization, RepId repId, long branchId, SEID seid, PlasticMethodCall methodCall)
        {
            List<AttributeRealizationInfo> attributeRealizations = AuthenticatedCall
                .RunForOrganization(organization, seid, methodCall, () =>
                    DataQueryFactory.Get().FindAttributeRealizationForObjects(
                        Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization), repId,
                        new List<long> { branchId }), false);

            return attributeRealizations.Exists(info => info.AttributeName == "@HIDDEN_BRANCH");
        }

        BranchModel IBranchesQuery.GetMainBranch(string organization, RepId repId, SEID seid, PlasticMethodCall methodCall)
        {
            BranchInfo branchInfo = ObjectFinder.FindMainBranch(organization, repId, seid, methodCall);
            return BuildBranchModel(organization, repId, branchInfo, mSeidNameResolver, false, false, seid, methodCall);
        }

        /// <summary>
        /// Organization-less form; it returns -1 when the branch is not found.
        /// </summary>
        public long GetBranchId(RepId repId, string branchName, SEID seid, PlasticMethodCall methodCall)
        {
            return ((IBranchesQuery) this).GetBranchId(string.Empty, repId, branchName, seid, methodCall);
        }

        /// <summary>
        /// Validation runs before any server call, so an empty or invalid name throws
        /// ArgumentException without reaching the handler.
        /// </summary>
        public void RenameBranch(string organization, RepId repId, long branchId, string newName, SEID seid, PlasticMethodCall methodCall)
        {
            ValidateBranchName(newName);

            AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
            {
                GetBranchHandler().RenameBranch(Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId, branchId, newName, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName);
            }, false);
        }

        public void DeleteBranch(string organization, RepId repId, long branchId, DeleteBranchOptions options, SEID seid, PlasticMethodCall methodCall)
        {
            AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
            {
                GetBranchHandler().DeleteBranch(Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId, branchId, options, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName);
            }, false);
        }

        /// <summary>
        /// The promotion and the lookup of the new head changeset share one call context. The head
        /// changeset id returned by PromoteBranch is looked up only to obtain its GUID.
        /// </summary>
        public PromoteBranchResultModel PromoteBranch(string organization, RepId repId, long branchId, SEID seid, PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
            {
                uint orgId = Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(), organization);

                long changesetId = GetBranchHandler().PromoteBranch(orgId,
                    repId, branchId, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName);

                ChangesetInfo changeset = DataQueryFactory.Get().FindChangesetByNumber(
                    orgId, repId, changesetId, Constants.IMPLICIT_TRANSACTION);

                return new PromoteBranchResultModel()
                {
                    HeadChangesetId = changesetId, HeadChangesetGuid = changeset.GUID,
                };
            }, false);
        }

        /// <summary>
        /// The input may be a full path. For example, "/main/feature/x" gives the name "x" and the
        /// parent "/main/feature", while "x" alone leaves the parent empty and parentBranchId at
        /// -1.
        /// </summary>
        public BranchModel CreateBranch(string organization, RepId repId, string branchName, long changesetId, string comment, SEID seid, PlasticMethodCall methodCall)
        {
            CalculateBranchNameAndParent(branchName, out branchName, out string parentBranch);

            ValidateBranchName(branchName);

            long parentBranchId = -1;
            if (!string.IsNullOrEmpty(parentBranch))
            {
                parentBranchId = ((IBranchesQuery)this).GetBranchId(organization, repId, parentBranch, seid, methodCall);
                // A parent path that does not resolve aborts with BR_NOT_FOUND before anything is
                // created.
                if (parentBranchId == -1)
                {
                    throw new CmException("BR_NOT_FOUND", parentBranch);
                }
            }

            // Changeset is the changeset the new branch starts from.
            BranchInfo branchInfo = new BranchInfo(branchName)
            {
                RepId = repId,
                ParentBranch = parentBranchId,
                Changeset = changesetId,
                Comment = comment
            };

            BranchInfo result = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
                GetBranchHandler().CreateBranch(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    branchInfo, seid, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName), false);

            // The model is built from the BranchInfo returned by the handler, not from the local
            // one.
            return BuildBranchModel(organization, repId, result, mSeidNameResolver, false, false, seid, methodCall);
        }

        public void HideBranches(string organization, RepId repId, List<long> branchIds, SEID seid, PlasticMethodCall methodCall)
        {
            AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
            {
                GetBranchHandler().HideBranches(Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId, branchIds, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName);
            }, false);
        }

        public void UnhideBranches(string organization, RepId repId, List<long> branchIds, SEID seid, PlasticMethodCall methodCall)
        {
            AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
            {
                GetBranchHandler().UnhideBranches(Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId, branchIds, Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName);
            }, false);
        }

        long IBranchesQuery.GetBranchId(string organization, RepId repId, string branchName, SEID seid, PlasticMethodCall methodCall)
        {
            BranchInfo branchInfo = ObjectFinder.FindBranch(organization, repId, branchName, seid, methodCall);
            // Returns the BranchId property, or -1 when the finder returns null.
            return branchInfo?.BranchId ?? -1;
        }
        /// <summary>
        /// A null branch gives a null model, which is how the GetBranch overloads report a missing
        /// branch.
        /// </summary>
        private static BranchModel BuildBranchModel(string organization, RepId repId, BranchInfo branchInfo, ISeidNameResolver seidNameResolver, bool includeMergeInfo, bool includeAttributeValues, SEID seid, PlasticMethodCall methodCall)
        {
            if (branchInfo == null)
                return null;

            string branchOwnerDisplayName = seidNameResolver.ResolveSeidName(organization, branchInfo.Owner);
            List<ReviewInfo> codeReviews = ObjectFinder.GetReviewsByTypeId(organization, repId, branchInfo, seid, methodCall);
            ChangesetInfo headChangeset = ObjectFinder.FindChangeset(organization, repId, branchInfo.Changeset, seid, methodCall);

            List<BranchInfo> childBranches = ObjectFinder.GetChildBranches(organization, repId, branchInfo.Id, seid, methodCall);
            Query query = QueryBuilder.BuildChangesetsQuery(null, null, branchInfo.Id);
            // Counts the branch's changesets through a changeset query filtered by this branch id.
            IList childChangesets = (IList)(object)ObjectFinder.FindObjects<ChangesetExtendedInfo>(organization, repId, query, seid, methodCall);

            // Directly deletable only with no child branches and no changesets.
            bool canBeDeleted = (childBranches == null || childBranches.Count == 0) && childChangesets.Count == 0;
            // The || short-circuits, so the heavier changeset check runs only when the direct test
            // fails.
            bool canBeDeletedIncludingChangesets = canBeDeleted || GetBranchCanBeDeletedIncludingChangesets(organization, repId, branchInfo.Id, seid, methodCall);
            int? status = GetStatus(codeReviews);
            // Last activity is the head changeset time when the branch has changesets, and
            // otherwise the branch's own timestamp.
            DateTime lastActivity = childChangesets.Count > 0 ? headChangeset.UtcTimeStamp : branchInfo.UtcTimeStamp;

            MergeInfoModel[] mergeInfo = null;
            if (includeMergeInfo)
                mergeInfo = MergeQuery.BuildMergeModel(organization, repId, headChangeset, seid, methodCall, branchInfo.Name);

            AttributeValueModel[] attValues = null;
            if (includeAttributeValues)
                attValues = AttributesQuery.GetAppliedAttributeValuesForTarget(organization, repId, AttributeTargetType.Branch, branchInfo.Name, branchInfo.BranchId, branchInfo.Id, seid, methodCall).ToArray();

            // IsMain compares the branch GUID with the well-known main branch GUID.
            return new BranchModel()
            {
                Id = (int)branchInfo.Id,
                Name = branchInfo.BranchName,
                RepositoryId = repId.ToString(),
                HeadChangeset = (int)branchInfo.Changeset,
                Owner = branchOwnerDisplayName,
                Date = branchInfo.UtcTimeStamp,
                Comment = branchInfo.Comment,
                Type = "branch",
                HasCodeReview = codeReviews.Any(),
                CodeReviewsCount = codeReviews.Count,
                CodeReviewIds = codeReviews.Select(info => info.Id).ToArray(),
                LastActivity = lastActivity,
                ChangesetsCount = childChangesets.Count,
                HeadChangesetComment = headChangeset.Comment,
                CanBeDeleted = canBeDeleted,
                CanBeDeletedIncludingChangesets = canBeDeletedIncludingChangesets,
                Status = status,
                IsMain = (branchInfo.GUID == InternalGuids.MainBranch),
                MergeInfo = mergeInfo,
                AttributeValues = attValues
            };
        }

        /// <summary>
        /// True when the branch has no changesets; otherwise the answer is whether all of its
        /// changesets may be deleted.
        /// </summary>
        private static bool GetBranchCanBeDeletedIncludingChangesets(string organization, RepId repId, long branchId, SEID seid, PlasticMethodCall methodCall)
        {
            List<ChangesetInfo> changesetInfos = ObjectFinder.GetChangesetsOnBranch(organization, repId, branchId, seid, methodCall);
            if (changesetInfos.Count == 0)
                return true;

            return ObjectFinder.CanDeleteChangesets(organization, repId, changesetInfos.Select(c => c.ChangesetId).ToList(), seid, methodCall);
        }

        /// <summary>
        /// Null when there are no reviews. Any ReworkRequired wins at once; otherwise any
        /// UnderReview gives UnderReview, and anything else gives Reviewed. For example,
        /// [UnderReview, Reviewed] gives UnderReview and [Reviewed, ReworkRequired] gives
        /// ReworkRequired.
        /// </summary>
        private static int? GetStatus(List<ReviewInfo> reviewInfos)
        {
            if (reviewInfos.Count == 0)
                return null;

            int lastStatus = (int)CommentsQuery.CodeReviewStatuses.Reviewed;
            foreach (ReviewInfo reviewInfo in reviewInfos)
            {
                if (reviewInfo.StatusId == (int)CodeReviewStatus.ReworkRequired)
                    return (int)CommentsQuery.CodeReviewStatuses.ReworkRequired;
                if (reviewInfo.StatusId == (int)CodeReviewStatus.UnderReview)
                    lastStatus = (int)CommentsQuery.CodeReviewStatuses.UnderReview;
            }

            return lastStatus;
        }

        /// <summary>
        /// Splits at the last slash. "a/b/c" gives name "c" and parent "a/b", "c" gives the whole
        /// string with an empty parent, and "/main" gives "main" with an empty parent. A trailing
        /// slash gives an empty name, which ValidateBranchName rejects.
        /// </summary>
        private static void CalculateBranchNameAndParent(string input, out string brName, out string parentBr)
        {
            parentBr = String.Empty;
            int slashIdx = input.LastIndexOf("/");
            brName = input.Substring(slashIdx + 1);
            if (slashIdx > -1)
                parentBr = input.Substring(0, slashIdx);
        }

        /// <summary>
        /// Whitespace-only names are rejected too; the message lists every forbidden character.
        /// </summary>
        private static void ValidateBranchName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Name cannot be empty.");

            if (name.IndexOfAny(InvalidChars.ForObjectsNames) != -1)
                throw new ArgumentException($"Name cannot contain any of the following characters: {string.Join(',', InvalidChars.ForObjectsNames)}");
        }

        /// <summary>
        /// The handler is looked up by service name on each call and cast to the expected
        /// interface.
        /// </summary>
        private static IServerBranchHandler GetBranchHandler()
        {
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService(
                "BranchHandler");
        }

        private static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                "ItemHandler");
        }

        /// <summary>
        /// One resolver per instance, shared by every model built; the static helpers receive it as
        /// a parameter.
        /// </summary>
        private readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
