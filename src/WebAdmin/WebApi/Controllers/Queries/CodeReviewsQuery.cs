/*
 * Implements the code-review queries against the server. Reads go through ObjectFinder with
 * QueryBuilder queries, and writes go through the review handler from ServiceGarage, each wrapped
 * in AuthenticatedCall.RunForOrganization with the organization, caller SEID and method call.
 * Server info objects pass through BuildCodeReviewModel, BuildCommentModel or BuildReviewerModel,
 * which turn SEIDs into names through one SeidNameResolver held by the instance. The filtered
 * listings share BuildFilteredQuery, which turns owner and reviewer names into SEIDs and a
 * reviewer-status filter into review ids before the query is built. Reviews store their target as
 * an id, so creation first resolves a spec, id, guid or name, and reading turns the id back into a
 * spec.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.MergeRules;
using Codice.Utils;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Responses;

using RevisionInfo = Codice.CM.Common.RevisionInfo;

namespace WebAdmin.WebApi.Controllers.Queries
{
    /// <summary>
    /// Code reviews, their comments and reviewers, read and written through the review handler.
    /// Lookups that find nothing return null.
    /// </summary>
    public class CodeReviewsQuery : ICodeReviewsQuery
    {
        /// <summary>
        /// Builds one date-and-filter query and turns each found ReviewInfo into a model without
        /// merge info; ToList evaluates everything before returning.
        /// </summary>
        IEnumerable<CodeReviewModel> ICodeReviewsQuery.GetAll(
            string organization,
            RepId repId,
            string repoName,
            DateTime? start,
            DateTime? end,
            CodeReviewFilter filter,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            Query query = QueryBuilder.BuildCodeReviewQuery(start, end, filter, seid);

            return ObjectFinder.FindObjects<ReviewInfo>(
                    organization, repId, query, seid, methodCall)
                .Select(review => BuildCodeReviewModel(
                    organization, repId, repoName, review, false, seid, methodCall))
                .ToList();
        }

        ModelWithOffset<CodeReviewModel> ICodeReviewsQuery.GetAll(
            string organization,
            RepId repId,
            string repoName,
            string search,
            uint nextOffset,
            uint previousOffset,
            uint limit,
            CodeReviewOrderByType orderByType,
            OrderByDirection orderByDirection,
            string[] filterOwner,
            string[] filterReviewer,
            CodeReviewStatusEnum[] filterStatus,
            CodeReviewStatusEnum[] filterReviewerStatus,
            (CodeReviewTargetTypeEnum, long)[] filterTargets,
            bool includeMergeInfo,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // As in the other paged queries, a non-zero previousOffset pages backward.
            uint appliedOffset = previousOffset != 0 ? previousOffset : nextOffset;

            // The query gets the applied offset, so a backward page is placed from previousOffset.
            Query query = BuildFilteredQuery(
                organization, repId, search, appliedOffset, limit, orderByType, orderByDirection,
                filterOwner, filterReviewer, filterStatus, filterReviewerStatus, filterTargets,
                seid, methodCall);

            // A reviewer-status filter that matched no review yields an empty page before the item
            // handler is called.
            if (query == null)
                return new ModelWithOffset<CodeReviewModel>();

            // The item handler runs the query and reports offsets; the direction is Previous only
            // when previousOffset is non-zero. Example: nextOffset 60 with previousOffset 40
            // queries backward from 40, while nextOffset 60 with previousOffset 0 queries forward
            // from 60.
            QueryResultWithOffset queryResult = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetItemHandler().ExecuteSimpleQueryWithOffsetResult(
                    GetOrgId(organization),
                    repId,
                    query,
                    previousOffset == 0 ? EnumQueryDirection.Next : EnumQueryDirection.Previous,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName),
                false);

            // The handler returns an untyped list, so each element is cast to ReviewInfo; any
            // other element type throws InvalidCastException here.
            IEnumerable<CodeReviewModel> models = ((IList)queryResult.Result)
                .Cast<ReviewInfo>()
                .Select(review => BuildCodeReviewModel(
                    organization, repId, repoName, review, includeMergeInfo, seid, methodCall))
                .ToList();

            // The page carries the applied offset together with the handler's result.
            return new ModelWithOffset<CodeReviewModel>(models, queryResult, appliedOffset);
        }

        IEnumerable<CodeReviewModel> ICodeReviewsQuery.GetLatestCodeReviews(
            string organization,
            uint limit,
            string[] filterOwner,
            string[] filterReviewer,
            string[] filterRepoNames,
            string[] filterProjectNames,
            CodeReviewStatusEnum[] filterStatus,
            CodeReviewStatusEnum[] filterReviewerStatus,
            CodeReviewOrderByType orderByType,
            OrderByDirection orderByDirection,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Each review keeps its repository, since the model needs that repository's id and
            // name.
            List<(RepositoryInfo Repository, ReviewInfo Review)> found =
                new List<(RepositoryInfo, ReviewInfo)>();

            foreach (RepositoryInfo repository in GetRepositories(
                organization, filterRepoNames, filterProjectNames, seid, methodCall))
            {
                // Each repository is queried from offset 0 with the same limit, no search text and
                // no target filter.
                Query query = BuildFilteredQuery(
                    organization, repository.Id, null, 0, limit, orderByType, orderByDirection,
                    filterOwner, filterReviewer, filterStatus, filterReviewerStatus, null,
                    seid, methodCall);

                // A repository where the reviewer-status filter matched nothing is skipped, while
                // the others still contribute.
                if (query == null)
                    continue;

                foreach (ReviewInfo review in ObjectFinder.FindObjects<ReviewInfo>(
                    organization, repository.Id, query, seid, methodCall))
                {
                    found.Add((repository, review));
                }
            }

            // Sorting happens after merging, so the order spans repositories;
            // OrderByDirection.None keeps the order of the repository loop.
            IEnumerable<(RepositoryInfo Repository, ReviewInfo Review)> sorted =
                Sort(found, orderByType, orderByDirection);

            // Example: three repositories each returning up to 5 reviews with limit 5 give up to
            // 15 entries, cut here to the first 5 after sorting; limit 0 skips this cut.
            if (limit > 0)
                sorted = sorted.Take((int)limit);

            // Models are built without merge info, each with its own repository's id and name.
            return sorted.Select(entry => BuildCodeReviewModel(
                    organization, entry.Repository.Id, entry.Repository.Name, entry.Review,
                    false, seid, methodCall))
                .ToList();
        }

        IEnumerable<CodeReviewCountModel> ICodeReviewsQuery.GetCodeReviewCountAssignedToMe(
            string organization,
            uint limit,
            bool filterEmptyCounts,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // One entry per repository that passes the empty-count filter.
            List<CodeReviewCountModel> result = new List<CodeReviewCountModel>();

            foreach (RepositoryInfo repository in GetRepositories(
                organization, null, null, seid, methodCall))
            {
                // Ids of the reviews where the caller is a reviewer with a pending status, under
                // review or rework required.
                int[] reviewIds = ObjectFinder.GetReviewIdsByReviewersAndStatus(
                    organization, seid, repository.Id, new SEID[] { seid },
                    ToStatusIds(PendingStatus), methodCall);

                // With filterEmptyCounts a repository without pending reviews is left out;
                // otherwise it appears with count 0 and DateTime.MinValue as last activity.
                if (filterEmptyCounts && reviewIds.Length == 0)
                    continue;

                // Starts at DateTime.MinValue so any stored timestamp replaces it.
                DateTime lastActivity = DateTime.MinValue;

                foreach (int reviewId in reviewIds)
                {
                    // One lookup per review id, so the cost grows with the pending count; ids
                    // whose review is not found add nothing to the activity date but still count
                    // in the total.
                    ReviewInfo review = ObjectFinder.FindReview(
                        organization, repository.Id, reviewId, seid, methodCall);

                    if (review != null && review.UtcModifiedTimeStamp > lastActivity)
                        lastActivity = review.UtcModifiedTimeStamp;
                }

                result.Add(new CodeReviewCountModel(
                    repository.Name, reviewIds.Length, lastActivity));
            }

            // Latest activity first; repositories with no found review keep MinValue and sort
            // last.
            IEnumerable<CodeReviewCountModel> sorted = result
                .OrderByDescending(count => count.LastActivity);

            // Limit 0 returns every repository.
            if (limit > 0)
                sorted = sorted.Take((int)limit);

            return sorted.ToList();
        }

        (int total, int underReviewCount, int reviewedCount, int rejectedCount)
            ICodeReviewsQuery.GetReviewsStatusCount(
                string organization,
                RepId repId,
                string search,
                string[] filterOwner,
                string[] filterReviewer,
                CodeReviewStatusEnum[] filterStatus,
                CodeReviewStatusEnum[] filterReviewerStatus,
                (CodeReviewTargetTypeEnum, long)[] filterTargets,
                SEID seid,
                PlasticMethodCall methodCall)
        {
            // Offset 0, limit 0 and OrderByDirection.None; the statuses are counted here from
            // whatever the query returns.
            Query query = BuildFilteredQuery(
                organization, repId, search, 0, 0, CodeReviewOrderByType.Id,
                OrderByDirection.None, filterOwner, filterReviewer, filterStatus,
                filterReviewerStatus, filterTargets, seid, methodCall);

            // A reviewer-status filter that matched nothing gives four zeros.
            if (query == null)
                return (0, 0, 0, 0);

            List<ReviewInfo> reviews = ObjectFinder.FindObjects<ReviewInfo>(
                organization, repId, query, seid, methodCall).ToList();

            // rejectedCount counts ReworkRequired reviews. Example: statuses under review, under
            // review and reviewed give (3, 2, 1, 0); a status outside these three adds only to
            // total.
            return (
                reviews.Count,
                reviews.Count(review => review.StatusId == (int)CodeReviewStatus.UnderReview),
                reviews.Count(review => review.StatusId == (int)CodeReviewStatus.Reviewed),
                reviews.Count(review => review.StatusId == (int)CodeReviewStatus.ReworkRequired));
        }

        /// <summary>
        /// Only the length of the id list is returned; a null reviewerStatus becomes an empty
        /// status list through ToStatusIds.
        /// </summary>
        int ICodeReviewsQuery.GetCodeReviewsAssignedToMe(
            string organization,
            RepId repId,
            CodeReviewStatusEnum[] reviewerStatus,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return ObjectFinder.GetReviewIdsByReviewersAndStatus(
                organization, seid, repId, new SEID[] { seid },
                ToStatusIds(reviewerStatus), methodCall).Length;
        }

        CodeReviewModel ICodeReviewsQuery.Get(
            string organization,
            RepId repId,
            string repoName,
            long codeReviewId,
            SEID seid,
            PlasticMethodCall methodCall,
            bool includeMergeAllowed,
            bool includeMergeInfo)
        {
            // Fetched first so a missing review gives null before any model is built.
            ReviewInfo review = ObjectFinder.FindReview(
                organization, repId, codeReviewId, seid, methodCall);

            if (review == null)
                return null;

            // Merge info follows includeMergeInfo, as in the listings.
            CodeReviewModel result = BuildCodeReviewModel(
                organization, repId, repoName, review, includeMergeInfo, seid, methodCall);

            // Comments are loaded here only; the listings leave Comments unset.
            result.Comments = GetComments(organization, repId, codeReviewId, seid, methodCall);

            // The merge check needs several more server reads, so it runs only on request.
            if (includeMergeAllowed)
                FillMergeAllowed(organization, repId, review, result, seid, methodCall);

            return result;
        }

        CodeReviewModel ICodeReviewsQuery.Create(
            string organization,
            RepId repId,
            string repoName,
            CreateCodeReviewModel model,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // model.Object.Type and Spec name the target; the spec forms are handled by the string
            // overload of ResolveTargetId.
            long? targetId = ResolveTargetId(
                organization, repId, model.Object.Type, model.Object.Spec, seid, methodCall);

            // An unresolved target returns null and no review is created.
            if (targetId == null)
                return null;

            // The status comes from the model as given, and the resolved object id, not the spec,
            // is stored.
            ReviewInfo review = new ReviewInfo
            {
                Title = model.Title,
                StatusId = (int)model.Status,
                TargetType = (ObjectType)model.Object.Type,
                TargetId = targetId.Value,
            };

            // An empty Assignee leaves the legacy assignee unset; otherwise the resolver's result
            // is passed on as returned.
            if (!string.IsNullOrEmpty(model.Assignee))
            {
                review.SetLegacyAssignee(
                    mSeidNameResolver.ResolveSeidFromName(organization, model.Assignee));
            }

            // The model is built from the ReviewInfo the handler returns, which carries the id the
            // server gave the review.
            ReviewInfo created = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetReviewHandler().CreateReview(
                    GetOrgId(organization), repId, review,
                    Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));

            // Built without merge info or comments.
            return BuildCodeReviewModel(
                organization, repId, repoName, created, false, seid, methodCall);
        }

        CodeReviewModel ICodeReviewsQuery.Create(
            string organization,
            RepId repId,
            string repoName,
            string title,
            string description,
            CodeReviewTargetTypeEnum targetType,
            long? targetId,
            string targetName,
            Guid? targetGuid,
            List<SEID> reviewers,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Uses the id, guid and name overload rather than the spec parser.
            long? resolvedTargetId = ResolveTargetId(
                organization, repId, targetType, targetId, targetName, targetGuid,
                seid, methodCall);

            if (resolvedTargetId == null)
            {
                // Example: an unknown label gives "The label to review cannot be found.", the
                // target type lowercased.
                throw new ArgumentException(string.Format(
                    "The {0} to review cannot be found.", targetType.ToString().ToLower()));
            }

            // Reviews created this way always start under review, and the description is stored as
            // the review's Comment.
            ReviewInfo review = new ReviewInfo
            {
                Title = title,
                Comment = description,
                StatusId = (int)CodeReviewStatus.UnderReview,
                TargetType = (ObjectType)targetType,
                TargetId = resolvedTargetId.Value,
            };

            // Looked up once and reused by the reviewer calls below.
            uint orgId = GetOrgId(organization);

            ReviewInfo created = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetReviewHandler().CreateReview(
                    orgId, repId, review,
                    Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));

            // A null reviewers list skips both the adding and the reread.
            if (reviewers != null)
            {
                // Each reviewer is added by its own handler call after the review exists, using
                // the id from the created review.
                foreach (SEID reviewer in reviewers)
                {
                    AuthenticatedCall.RunForOrganization(
                        organization, seid, methodCall,
                        () => GetReviewHandler().AddReviewer(
                            orgId, repId, created.Id, reviewer,
                            Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
                }

                // Reread so the model lists the added reviewers; when the reread finds nothing,
                // the created info is kept.
                created = ObjectFinder.FindReview(
                    organization, repId, created.Id, seid, methodCall) ?? created;
            }

            return BuildCodeReviewModel(
                organization, repId, repoName, created, false, seid, methodCall);
        }

        CodeReviewModel ICodeReviewsQuery.Update(
            string organization,
            RepId repId,
            string repoName,
            long codeReviewId,
            UpdateCodeReviewModel model,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Checked first so a missing review gives null instead of a handler call.
            if (ObjectFinder.FindReview(organization, repId, codeReviewId, seid, methodCall) == null)
                return null;

            // Only the title from the model is applied.
            AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetReviewHandler().EditReviewTitle(
                    GetOrgId(organization), repId, codeReviewId, model.Title,
                    Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));

            // Reread after the edit so the model shows the stored title and modified time.
            ReviewInfo review = ObjectFinder.FindReview(
                organization, repId, codeReviewId, seid, methodCall);

            return BuildCodeReviewModel(
                organization, repId, repoName, review, false, seid, methodCall);
        }

        void ICodeReviewsQuery.Remove(
            string organization,
            RepId repId,
            long codeReviewId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Deletes through the handler with no existence check beforehand, unlike Update.
            AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetReviewHandler().DeleteReview(
                    GetOrgId(organization), repId, codeReviewId,
                    Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        IEnumerable<CodeReviewCommentModel> ICodeReviewsQuery.GetComments(
            string organization,
            RepId repId,
            long codeReviewId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Same private helper that Get uses to fill Comments.
            return GetComments(organization, repId, codeReviewId, seid, methodCall);
        }

        CodeReviewCommentModel ICodeReviewsQuery.CreateComment(
            string organization,
            RepId repId,
            long codeReviewId,
            CreateCodeReviewCommentModel model,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // A null or empty text fails before any server call.
            if (string.IsNullOrEmpty(model.CommentText))
                throw new ArgumentException("The comment text cannot be empty.");

            // Type defaults to Comment when absent and crosses to the server enum through its byte
            // value; a missing ChangesetId is sent as -1.
            long commentId = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetReviewHandler().CreateCodeReviewComment(
                    GetOrgId(organization),
                    repId,
                    codeReviewId,
                    model.CommentText,
                    (CodeReviewCommentType)(byte)(model.Type
                        ?? CodeReviewCommentModel.CodeReviewCommentType.Comment),
                    model.RevisionId,
                    model.LocationSpec,
                    model.ChangesetId ?? -1,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));

            // Reread by the returned id so owner, timestamp and other server values are filled.
            return FindComment(organization, repId, commentId, seid, methodCall);
        }

        CodeReviewCommentModel ICodeReviewsQuery.CreateCommentReply(
            string organization,
            RepId repId,
            long parentCommentId,
            CreateNewCodeReviewCommentReplyModel model,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Same type default as CreateComment; the handler gets the parent comment id in place
            // of a review id.
            long commentId = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetReviewHandler().CreateCodeReviewCommentReply(
                    GetOrgId(organization),
                    repId,
                    parentCommentId,
                    model.CommentText,
                    (CodeReviewCommentType)(byte)(model.Type
                        ?? CodeReviewCommentModel.CodeReviewCommentType.Comment),
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));

            // Reread by the new reply's id, as in CreateComment.
            return FindComment(organization, repId, commentId, seid, methodCall);
        }

        CodeReviewCommentModel ICodeReviewsQuery.UpdateComment(
            string organization,
            RepId repId,
            long codeReviewId,
            long codeReviewCommentId,
            string newComment,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Reads the ReviewCommentInfo form, which EditComment takes; FindComment below reads
            // the CodeReviewCommentInfo form for the answer.
            ReviewCommentInfo comment = ObjectFinder.FindObjects<ReviewCommentInfo>(
                    organization, repId,
                    QueryBuilder.BuildCodeReviewCommentByIdQuery(codeReviewCommentId),
                    seid, methodCall)
                .FirstOrDefault();

            // A comment of another review is reported as not found.
            if (comment == null || comment.ReviewId != codeReviewId)
                return null;

            // Only the text changes on the fetched object, which is then sent whole to
            // EditComment.
            comment.Comment = newComment;

            AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetReviewHandler().EditComment(
                    GetOrgId(organization), repId, comment,
                    Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));

            // Reread so the answer shows the stored text.
            return FindComment(organization, repId, codeReviewCommentId, seid, methodCall);
        }

        void ICodeReviewsQuery.RemoveComment(
            string organization,
            RepId repId,
            long codeReviewCommentId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Removal goes by comment id alone, with no review id check.
            AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetReviewHandler().DeleteComment(
                    GetOrgId(organization), repId, codeReviewCommentId,
                    Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        void ICodeReviewsQuery.SetCommentAppliedInChangeset(
            string organization,
            RepId repId,
            long commentId,
            long changesetId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Links the comment to changesetId through the handler.
            AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetReviewHandler().SetCodeReviewCommentAppliedInChangeset(
                    GetOrgId(organization), repId, commentId, changesetId,
                    Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        IEnumerable<CodeReviewerModel> ICodeReviewsQuery.GetReviewers(
            string organization,
            RepId repId,
            long codeReviewId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Read straight from the handler rather than through ObjectFinder.
            List<CodeReviewerInfo> reviewers = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetReviewHandler().GetReviewers(
                    GetOrgId(organization), repId, codeReviewId,
                    Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));

            // A null list from the handler gives an empty result.
            return BuildReviewerModels(organization, reviewers);
        }

        CodeReviewerModel ICodeReviewsQuery.AddReviewer(
            string organization,
            RepId repId,
            long codeReviewId,
            string reviewer,
            bool isGroup,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // An unknown name throws ArgumentException before the handler is called.
            SEID reviewerSeid = ResolveReviewer(organization, reviewer, isGroup);

            CodeReviewerInfo added = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetReviewHandler().AddReviewer(
                    GetOrgId(organization), repId, codeReviewId, reviewerSeid,
                    Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));

            // Converted from the handler's return value without a reread.
            return BuildReviewerModel(organization, added);
        }

        void ICodeReviewsQuery.RemoveReviewer(
            string organization,
            RepId repId,
            long codeReviewId,
            string reviewer,
            bool isGroup,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Same resolution as AddReviewer, so an unknown name throws before removal.
            SEID reviewerSeid = ResolveReviewer(organization, reviewer, isGroup);

            AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetReviewHandler().RemoveReviewer(
                    GetOrgId(organization), repId, codeReviewId, reviewerSeid,
                    Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));
        }

        CodeReviewerModel ICodeReviewsQuery.UpdateReviewer(
            string organization,
            RepId repId,
            long codeReviewId,
            string reviewer,
            bool isGroup,
            CodeReviewModel.StatusEnum status,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Same resolution as AddReviewer.
            SEID reviewerSeid = ResolveReviewer(organization, reviewer, isGroup);

            // The status crosses from the API enum to CodeReviewStatus by its int value, so both
            // enums must keep matching numbers.
            CodeReviewerInfo updated = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetReviewHandler().UpdateReviewer(
                    GetOrgId(organization), repId, codeReviewId, reviewerSeid,
                    (CodeReviewStatus)(int)status, null,
                    Constants.IMPLICIT_TRANSACTION, seid, CmEnvironment.MachineName));

            return BuildReviewerModel(organization, updated);
        }

        /// <summary>
        /// Returns null when a reviewer-status filter is given and no review matches it, since an
        /// empty id list would otherwise restrict nothing.
        /// </summary>
        Query BuildFilteredQuery(
            string organization,
            RepId repId,
            string search,
            uint offset,
            uint limit,
            CodeReviewOrderByType orderByType,
            OrderByDirection orderByDirection,
            string[] filterOwner,
            string[] filterReviewer,
            CodeReviewStatusEnum[] filterStatus,
            CodeReviewStatusEnum[] filterReviewerStatus,
            (CodeReviewTargetTypeEnum, long)[] filterTargets,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // An owner list of only unknown names becomes an empty array, the same as passing no
            // owner filter.
            SEID[] owners = ResolveSeids(organization, filterOwner);
            SEID[] reviewers = ResolveSeids(organization, filterReviewer);

            // Stays empty when no reviewer-status filter is given.
            int[] reviewIds = new int[0];

            if (filterReviewerStatus != null && filterReviewerStatus.Length > 0)
            {
                // Without named reviewers the filter applies to the caller. Example:
                // filterReviewerStatus [Reviewed] with no filterReviewer asks for the reviews the
                // caller marked reviewed.
                reviewIds = ObjectFinder.GetReviewIdsByReviewersAndStatus(
                    organization, seid, repId,
                    reviewers.Length > 0 ? reviewers : new SEID[] { seid },
                    ToStatusIds(filterReviewerStatus), methodCall);

                if (reviewIds.Length == 0)
                    return null;
            }

            // Target types cross from the API enum to ObjectType by value, and a null filter
            // becomes an empty array.
            ValueTuple<ObjectType, long>[] targets = filterTargets == null
                ? new ValueTuple<ObjectType, long>[0]
                : filterTargets
                    .Select(target => ((ObjectType)target.Item1, target.Item2))
                    .ToArray();

            // Status filters pass through ToStatusIds, so a null status filter becomes an empty
            // list.
            return QueryBuilder.BuildCodeReviewQuery(
                search,
                offset,
                limit,
                orderByType,
                orderByDirection,
                owners,
                reviewers,
                ToStatusIds(filterStatus),
                reviewIds,
                targets);
        }

        /// <summary>
        /// Shared by every listing and lookup; each model needs several lookups for the spec, the
        /// owner, the assignee and the reviewer names.
        /// </summary>
        CodeReviewModel BuildCodeReviewModel(
            string organization,
            RepId repId,
            string repoName,
            ReviewInfo review,
            bool includeMergeInfo,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // A null review gives a null model, which covers a reread in Update that finds
            // nothing.
            if (review == null)
                return null;

            CodeReviewModel result = new CodeReviewModel
            {
                Id = review.Id,
                Object = new CodeReviewObject
                {
                    Type = (CodeReviewTargetTypeEnum)review.TargetType,
                    TargetId = review.TargetId,
                    Spec = GetTargetSpec(organization, repId, review, seid, methodCall),
                },
                Assignee = review.Assignee == null
                    ? null
                    : mSeidNameResolver.ResolveSeidName(organization, review.Assignee),
                Owner = mSeidNameResolver.ResolveSeidName(organization, review.Owner),
                Timestamp = review.UtcTimeStamp,
                ModifiedTimestamp = review.UtcModifiedTimeStamp,
                Status = (CodeReviewModel.StatusEnum)review.StatusId,
                Title = review.Title,
                Description = review.Comment,
                CommentsCount = review.CommentsCount,
                IssuesCount = review.UnresolvedChangesCount,
                UnansweredQuestionsCount = review.UnansweredQuestionsCount,
                UserCommentsCount = review.UserCommentsCount,
                Reviewers = BuildReviewerModels(organization, review.Reviewers),
                RepositoryName = repoName,
            };

            // Merge info is built only for branch reviews: the branch's head changeset is found
            // from branch.Changeset and passed to MergeQuery with the branch name.
            if (includeMergeInfo && review.TargetType == ObjectType.Branch)
            {
                BranchInfo branch = ObjectFinder.FindBranch(
                    organization, repId, review.TargetId, seid, methodCall);

                ChangesetInfo head = branch == null
                    ? null
                    : ObjectFinder.FindChangeset(
                        organization, repId, branch.Changeset, seid, methodCall);

                // A missing branch or head leaves MergeInfo unset rather than failing; a found
                // head implies a found branch, so branch.Name is set here.
                if (head != null)
                {
                    result.MergeInfo = MergeQuery.BuildMergeModel(
                        organization, repId, head, seid, methodCall, branch.Name);
                }
            }

            return result;
        }

        /// <summary>
        /// Only a branch review can be merged: the check runs the merge rules from the reviewed
        /// branch to the main branch.
        /// </summary>
        static void FillMergeAllowed(
            string organization,
            RepId repId,
            ReviewInfo review,
            CodeReviewModel result,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // A non-branch review reports NotInitializedCorrectly as its issue.
            if (review.TargetType != ObjectType.Branch)
            {
                result.MergeAllowed = false;
                result.MergeIssues = CheckMerge.Result.NotInitializedCorrectly.ToString();
                return;
            }

            // Repository info is fetched because the merge-rule check takes it together with
            // branch names.
            RepositoryInfo repInfo = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetRepositoryHandler().GetRepositoryInfo(
                    GetOrgId(organization), repId, seid, CmEnvironment.MachineName));

            BranchInfo source = ObjectFinder.FindBranch(
                organization, repId, review.TargetId, seid, methodCall);
            BranchInfo main = ObjectFinder.FindMainBranch(organization, repId, seid, methodCall);

            // Any missing piece gives the same NotInitializedCorrectly result.
            if (repInfo == null || source == null || main == null)
            {
                result.MergeAllowed = false;
                result.MergeIssues = CheckMerge.Result.NotInitializedCorrectly.ToString();
                return;
            }

            // Source and main branch are passed by name.
            MergeToAllowedResponse response = MergeToControl.CanTakePlace(
                organization, repInfo, source.Name, main.Name, seid, methodCall);

            // Allowed only when the result text equals OK; MergeIssues is then null and otherwise
            // holds the result text.
            result.MergeAllowed = response.Result == CheckMerge.Result.OK.ToString();
            result.MergeIssues = result.MergeAllowed.Value ? null : response.Result;
        }

        /// <summary>
        /// Turns a stored target id back into a spec: branches and labels are looked up to show
        /// their names, other types show the id with a prefix.
        /// </summary>
        string GetTargetSpec(
            string organization,
            RepId repId,
            ReviewInfo review,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            switch (review.TargetType)
            {
                case ObjectType.Branch:
                    BranchInfo branch = ObjectFinder.FindBranch(
                        organization, repId, review.TargetId, seid, methodCall);
                    // A branch that is not found gives a null spec.
                    return branch == null ? null : "br:" + branch.Name;
                case ObjectType.ChangeSet:
                    // Example: a changeset review with TargetId 12 gives "cs:12".
                    return "cs:" + review.TargetId;
                case ObjectType.Marker:
                    MarkerInfo label = ObjectFinder.FindLabelById(
                        organization, repId, review.TargetId, seid, methodCall);
                    return label == null ? null : "lb:" + label.Name;
                case ObjectType.Revision:
                    return "rev:" + review.TargetId;
                case ObjectType.Item:
                    return "item:" + review.TargetId;
                default:
                    // Types without a case show the bare id.
                    return review.TargetId.ToString();
            }
        }

        /// <summary>
        /// Resolves a spec such as "br:/main/task", "/main/task", "cs:12" or "lb:BL1" into the id
        /// the review stores: the object id of a branch or label, and the changeset number of a
        /// changeset.
        /// </summary>
        static long? ResolveTargetId(
            string organization,
            RepId repId,
            CodeReviewTargetTypeEnum type,
            string spec,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            if (string.IsNullOrEmpty(spec))
                return null;

            // The whole spec is the name unless a prefix is found below.
            string name = spec;
            int colon = spec.IndexOf(':');
            // A prefix is stripped only when the colon is at index 1 to 3, which covers "br:",
            // "cs:", "lb:" and "rev:"; "item:5" keeps its prefix because its colon is at index 4.
            // Example: "br:/main/task" becomes "/main/task", and "/main/task" is kept as is.
            if (colon > 0 && colon < 4)
                name = spec.Substring(colon + 1);

            long number;

            switch (type)
            {
                case CodeReviewTargetTypeEnum.Branch:
                    // The branch is found by name and its BranchId is returned, or null when not
                    // found.
                    return ObjectFinder.FindBranch(
                        organization, repId, name, seid, methodCall)?.BranchId;
                case CodeReviewTargetTypeEnum.Changeset:
                    // A changeset spec must parse as a number; "cs:abc" gives null.
                    if (!long.TryParse(name, out number))
                        return null;
                    return ObjectFinder.FindChangeset(
                        organization, repId, number, seid, methodCall)?.ChangesetId;
                case CodeReviewTargetTypeEnum.Label:
                    // The label is found by name and its Id is returned.
                    return ObjectFinder.FindLabel(
                        organization, repId, name, seid, methodCall)?.Id;
                default:
                    // Revisions and items need a numeric spec, which is resolved through the id
                    // overload with no name or guid.
                    if (!long.TryParse(name, out number))
                        return null;
                    return ResolveTargetId(
                        organization, repId, type, number, null, null, seid, methodCall);
            }
        }

        /// <summary>
        /// The id, when given, wins over the guid, and the guid over the name.
        /// </summary>
        static long? ResolveTargetId(
            string organization,
            RepId repId,
            CodeReviewTargetTypeEnum type,
            long? id,
            string name,
            Guid? guid,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Labels have no guid lookup and revisions and items no name lookup; when none of the
            // usable keys is given, the result is null.
            switch (type)
            {
                case CodeReviewTargetTypeEnum.Branch:
                    BranchInfo branch =
                        id.HasValue ? ObjectFinder.FindBranch(
                            organization, repId, id.Value, seid, methodCall) :
                        guid.HasValue ? ObjectFinder.FindBranch(
                            organization, repId, guid.Value, seid, methodCall) :
                        ObjectFinder.FindBranch(organization, repId, name, seid, methodCall);
                    return branch?.BranchId;

                case CodeReviewTargetTypeEnum.Changeset:
                    // A changeset name must parse as a number such as "12"; any other name gives
                    // null.
                    ChangesetInfo changeset =
                        id.HasValue ? ObjectFinder.FindChangeset(
                            organization, repId, id.Value, seid, methodCall) :
                        guid.HasValue ? ObjectFinder.FindChangeset(
                            organization, repId, guid.Value, seid, methodCall) :
                        long.TryParse(name, out long number) ? ObjectFinder.FindChangeset(
                            organization, repId, number, seid, methodCall) : null;
                    return changeset?.ChangesetId;

                case CodeReviewTargetTypeEnum.Label:
                    MarkerInfo label =
                        id.HasValue ? ObjectFinder.FindLabelById(
                            organization, repId, id.Value, seid, methodCall) :
                        ObjectFinder.FindLabel(organization, repId, name, seid, methodCall);
                    return label?.Id;

                case CodeReviewTargetTypeEnum.Revision:
                    RevisionInfo revision =
                        id.HasValue ? ObjectFinder.FindRevision(
                            organization, repId, id.Value, seid, methodCall) :
                        guid.HasValue ? ObjectFinder.FindRevision(
                            organization, repId, guid.Value, seid, methodCall) : null;
                    return revision?.Id;

                case CodeReviewTargetTypeEnum.Item:
                    ItemInfo item =
                        id.HasValue ? ObjectFinder.FindItem(
                            organization, repId, id.Value, seid, methodCall) :
                        guid.HasValue ? ObjectFinder.FindItem(
                            organization, repId, guid.Value, seid, methodCall) : null;
                    return item?.Id;

                default:
                    // Unknown target types resolve to null, which makes the creating overload
                    // throw.
                    return null;
            }
        }

        /// <summary>
        /// Every comment of the review, each converted by BuildCommentModel.
        /// </summary>
        List<CodeReviewCommentModel> GetComments(
            string organization,
            RepId repId,
            long codeReviewId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return ObjectFinder.FindObjects<CodeReviewCommentInfo>(
                    organization, repId,
                    QueryBuilder.BuildCodeReviewCommentsQuery(codeReviewId),
                    seid, methodCall)
                .Select(comment => BuildCommentModel(organization, comment))
                .ToList();
        }

        /// <summary>
        /// First match of a by-id query, or null when none matches.
        /// </summary>
        CodeReviewCommentModel FindComment(
            string organization,
            RepId repId,
            long commentId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            CodeReviewCommentInfo comment = ObjectFinder.FindObjects<CodeReviewCommentInfo>(
                    organization, repId,
                    QueryBuilder.BuildCodeReviewCommentInfoByIdQuery(commentId),
                    seid, methodCall)
                .FirstOrDefault();

            return comment == null ? null : BuildCommentModel(organization, comment);
        }

        CodeReviewCommentModel BuildCommentModel(string organization, CodeReviewCommentInfo comment)
        {
            // Type crosses through its byte value, so the server and API comment enums must share
            // values.
            return new CodeReviewCommentModel
            {
                Id = comment.Id,
                Guid = comment.GUID,
                Type = (CodeReviewCommentModel.CodeReviewCommentType)(byte)comment.Type,
                Owner = mSeidNameResolver.ResolveSeidName(organization, comment.Owner),
                Timestamp = comment.UtcTimeStamp,
                RevisionId = comment.RevisionId,
                LocationSpec = comment.LocationSpec,
                CommentText = comment.Comment,
                ReviewId = comment.ReviewId,
                ParentCommentId = comment.ParentCommentId,
                ChangesetId = comment.ChangesetId,
                AppliedInChangesetId = comment.AppliedInChangesetId,
            };
        }

        IEnumerable<CodeReviewerModel> BuildReviewerModels(
            string organization, List<CodeReviewerInfo> reviewers)
        {
            // A null list gives an empty result.
            if (reviewers == null)
                return new List<CodeReviewerModel>();

            // Entries with no reviewer SEID are dropped, since BuildReviewerModel reads
            // Reviewer.IsGroup.
            return reviewers
                .Where(reviewer => reviewer != null && reviewer.Reviewer != null)
                .Select(reviewer => BuildReviewerModel(organization, reviewer))
                .ToList();
        }

        CodeReviewerModel BuildReviewerModel(string organization, CodeReviewerInfo reviewer)
        {
            if (reviewer == null)
                return null;

            // Status crosses by int value, and IsGroup is read from the reviewer SEID.
            return new CodeReviewerModel
            {
                Reviewer = mSeidNameResolver.ResolveSeidName(organization, reviewer.Reviewer),
                Status = (CodeReviewModel.StatusEnum)(int)reviewer.Status,
                IsGroup = reviewer.Reviewer.IsGroup,
            };
        }

        SEID ResolveReviewer(string organization, string reviewer, bool isGroup)
        {
            // isGroup is passed to the resolver together with the name.
            SEID result = mSeidNameResolver.ResolveSeidFromName(organization, reviewer, isGroup);

            if (result == null)
                throw new ArgumentException(string.Format("Reviewer {0} not found", reviewer));

            return result;
        }

        /// <summary>
        /// Names that do not resolve are dropped.
        /// </summary>
        SEID[] ResolveSeids(string organization, string[] names)
        {
            // A null list gives an empty array.
            if (names == null)
                return new SEID[0];

            return names
                .Select(name => mSeidNameResolver.ResolveSeidFromName(organization, name))
                .Where(resolved => resolved != null)
                .ToArray();
        }

        /// <summary>
        /// A repository belongs to a project when its name is the project name or starts with the
        /// project name and a slash. Empty filters keep every repository.
        /// </summary>
        static IEnumerable<RepositoryInfo> GetRepositories(
            string organization,
            string[] filterRepoNames,
            string[] filterProjectNames,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Only VCS repositories are listed.
            RepositoryInfo[] repositories = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetRepositoryHandler().GetRepositoryList(
                    GetOrgId(organization), RepositoryType.VCS, seid, CmEnvironment.MachineName));

            // A null list from the handler counts as no repositories.
            IEnumerable<RepositoryInfo> result = repositories ?? new RepositoryInfo[0];

            // Repository names match case-insensitively and in full. Example: filter "Game" keeps
            // "game" but not "game/art".
            if (filterRepoNames != null && filterRepoNames.Length > 0)
            {
                result = result.Where(repository => filterRepoNames.Contains(
                    repository.Name, StringComparer.OrdinalIgnoreCase));
            }

            // Applied after the name filter, so a repository must pass both. Example: project
            // "game" keeps "game" and "Game/art" but not "gameplay".
            if (filterProjectNames != null && filterProjectNames.Length > 0)
            {
                result = result.Where(repository => filterProjectNames.Any(project =>
                    repository.Name.Equals(project, StringComparison.OrdinalIgnoreCase) ||
                    repository.Name.StartsWith(project + "/", StringComparison.OrdinalIgnoreCase)));
            }

            // Evaluated once here so the filters do not run again for each caller loop.
            return result.ToList();
        }

        static IEnumerable<(RepositoryInfo Repository, ReviewInfo Review)> Sort(
            IEnumerable<(RepositoryInfo Repository, ReviewInfo Review)> reviews,
            CodeReviewOrderByType orderByType,
            OrderByDirection orderByDirection)
        {
            // Keys are boxed as object, so ordering uses the default comparer of each key's
            // runtime type; every entry gives the same type for one ordering.
            Func<(RepositoryInfo Repository, ReviewInfo Review), object> key;

            switch (orderByType)
            {
                case CodeReviewOrderByType.Created:
                    key = entry => entry.Review.UtcTimeStamp;
                    break;
                case CodeReviewOrderByType.LastUpdated:
                    key = entry => entry.Review.UtcModifiedTimeStamp;
                    break;
                case CodeReviewOrderByType.ReviewStatus:
                    key = entry => entry.Review.StatusId;
                    break;
                case CodeReviewOrderByType.Title:
                    key = entry => entry.Review.Title;
                    break;
                default:
                    // Id ordering covers CodeReviewOrderByType.Id and any other value.
                    key = entry => entry.Review.Id;
                    break;
            }

            if (orderByDirection == OrderByDirection.Desc)
                return reviews.OrderByDescending(key);

            if (orderByDirection == OrderByDirection.Asc)
                return reviews.OrderBy(key);

            // OrderByDirection.None and any other value keep the input order.
            return reviews;
        }

        /// <summary>
        /// A null list becomes empty; each status becomes its int value.
        /// </summary>
        static int[] ToStatusIds(CodeReviewStatusEnum[] statuses)
        {
            if (statuses == null)
                return new int[0];

            return statuses.Select(status => (int)status).ToArray();
        }

        static uint GetOrgId(string organization)
        {
            // The organization id is looked up by name on every call.
            return Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);
        }

        static IServerReviewHandler GetReviewHandler()
        {
            // Handlers are fetched from ServiceGarage by name on every call, not kept in a field.
            return (IServerReviewHandler)ServiceGarage.Get().FindExternalService(
                "ReviewHandler");
        }

        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                "ItemHandler");
        }

        static IServerRepositoryHandler GetRepositoryHandler()
        {
            return (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService(
                "RepositoryHandler");
        }

        /// <summary>
        /// Used by every model builder and by name resolution; one per instance.
        /// </summary>
        readonly ISeidNameResolver mSeidNameResolver = new SeidNameResolver();

        /// <summary>
        /// The statuses that count as pending in GetCodeReviewCountAssignedToMe.
        /// </summary>
        static readonly CodeReviewStatusEnum[] PendingStatus = new CodeReviewStatusEnum[]
        {
            CodeReviewStatusEnum.UnderReview,
            CodeReviewStatusEnum.ReworkRequired
        };
    }
}
