/*
 * Exposes repository operations for one organization and user, fixed at construction: reading and
 * setting branch and changeset attributes, creating and finding labels, searching branches,
 * merging a branch or shelve into a destination branch, deleting shelves, checking merge rules and
 * listing diff paths. Each interface method waits on the shared DevOpsThrottle, releases it in a
 * finally block, and in most cases resolves the repository by name before its main work. Every
 * handler call goes through AuthenticatedCall, which registers a logged method call on the current
 * thread that carries the user and organization. FindQuery assembles the Predicate and Condition
 * trees for searches, MergeTo builds and runs merges, and Diff follows changed xlinks into the
 * repositories they point to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.Server.Merge;
using Codice.CM.Server.MergeRules;
using Codice.LogWrapper;
using Codice.Utils;
using PlasticPipe.Server;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Every interface member is implemented explicitly, so callers reach these operations only
    /// through IRepositoryOperationsForMergebot. An instance holds just the organization context
    /// and the throttle. All lookups are static helpers that receive that context as arguments.
    /// </summary>
    public class RepositoryOperationsForMergebot : IRepositoryOperationsForMergebot
    {
        /// <summary>
        /// Stores the organization name, its numeric id, the acting user and the throttle without
        /// checking them. Every later call uses these same four values, so one instance acts for a
        /// single user in a single organization.
        /// </summary>
        public RepositoryOperationsForMergebot(
            string organization, uint orgId, SEID user,
            DevOpsThrottle devOpsThrottle)
        {
            mOrganization = organization;
            mOrgId = orgId;
            mUser = user;
            mDevOpsThrottle = devOpsThrottle;
        }

        async Task<string> IRepositoryOperationsForMergebot.GetBranchAttributeValue(
            string repoName, string branchName, string attributeName)
        {
            // The throttle is awaited before any server work, and the matching Release sits in the
            // finally block. A lookup that throws, such as an unknown repository or branch,
            // therefore still frees the slot. The string only labels the operation for the
            // throttle.
            await mDevOpsThrottle.WaitAsync("GetBranchAttributeValue");

            try
            {
                // Repository and branch lookups throw when the name is unknown. A missing branch
                // therefore surfaces as an exception, while a branch that simply has no value for
                // the attribute yields an empty string.
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                BranchInfo branch = GetBranchInfoFromName(
                    mOrganization, mOrgId, repId, branchName, mUser);

                // Asks for the attribute's realizations on exactly one object, this branch id. The
                // attribute is passed by name, whereas the write path first resolves it to an id.
                IList<AttributeRealizationInfo> attRealizationInfos = 
                    AuthenticatedCall.RunReadonlyCall(
                        mOrganization, mOrgId, mUser, delegate()
                        {
                            return GetAttributeHandler().GetAttributeRealizationForObjects(
                                mOrgId,
                                repId,
                                attributeName,
                                new long[] { branch.Id },
                                Constants.IMPLICIT_TRANSACTION,
                                mUser,
                                CmEnvironment.MachineName);
                        });

                // Only the first realization is used; with none, the caller gets string.Empty.
                return GetAttributeValue(attRealizationInfos);
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Sets the named attribute to a value on a branch, resolving repository, attribute and
        /// branch in that order before the write.
        /// </summary>
        async Task IRepositoryOperationsForMergebot.ChangeBranchAttributeValue(
            string repoName, string branchName,
            string attributeName, string attributeValue)
        {
            await mDevOpsThrottle.WaitAsync("ChangeBranchAttributeValue");

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                // The attribute is resolved before the branch, so a missing attribute is reported
                // first. GetAttributeId returns -1 instead of throwing, hence the explicit check
                // below.
                long attributeId = GetAttributeId(
                    mOrganization, mOrgId, repId, attributeName, mUser);

                if (attributeId == -1)
                    throw new Exception(string.Format(
                        "The attribute '{0}' was not found (user:{1}).",
                        attributeName, mUser.Data));

                BranchInfo branch = GetBranchInfoFromName(
                    mOrganization, mOrgId, repId, branchName, mUser);

                // RunAction goes through the writable call path. The value array runs parallel to
                // the object id array: one value for the single branch id.
                AuthenticatedCall.RunAction(
                    mOrganization, mOrgId, mUser, delegate()
                    {
                        GetAttributeHandler().AddAttributesToObjects(
                            mOrgId,
                            repId,
                            attributeId,
                            new long[] { branch.Id },
                            new string[] { attributeValue },
                            mUser,
                            Constants.IMPLICIT_TRANSACTION,
                            mUser,
                            CmEnvironment.MachineName);
                    });
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Same flow as the branch attribute read, but the target object is a changeset found by
        /// its number.
        /// </summary>
        async Task<string> IRepositoryOperationsForMergebot.GetChangesetAttributeValue(
            string repoName, int csetId, string attributeName)
        {
            await mDevOpsThrottle.WaitAsync("GetChangesetAttributeValue");

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                // GetChangesetInfo throws for an unknown changeset number. The attribute query
                // therefore only runs for a changeset that exists.
                ChangesetInfo cset = GetChangesetInfo(
                    mOrganization, mOrgId, repId, csetId, mUser);

                IList<AttributeRealizationInfo> attInfo =
                    AuthenticatedCall.RunReadonlyCall(
                        mOrganization, mOrgId, mUser, delegate()
                        {
                            return GetAttributeHandler().GetAttributeRealizationForObjects(
                                mOrgId,
                                repId,
                                attributeName,
                                new long[] { cset.Id },
                                Constants.IMPLICIT_TRANSACTION,
                                mUser,
                                CmEnvironment.MachineName);
                        });

                return GetAttributeValue(attInfo);
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Mirrors ChangeBranchAttributeValue with a changeset as the target object.
        /// </summary>
        async Task IRepositoryOperationsForMergebot.ChangeChangesetAttributeValue(
            string repoName, int csetId, string attributeName, string attributeValue)
        {
            await mDevOpsThrottle.WaitAsync("ChangeChangesetAttributeValue");

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                long attributeId = GetAttributeId(
                    mOrganization, mOrgId, repId, attributeName, mUser);

                if (attributeId == -1)
                    throw new Exception(string.Format(
                        "The attribute '{0}' was not found (user:{1}).",
                        attributeName, mUser.Data));

                // The changeset is resolved only after the attribute is known to exist. A missing
                // changeset throws from GetChangesetInfo before any write happens.
                ChangesetInfo cset = GetChangesetInfo(
                    mOrganization, mOrgId, repId, csetId, mUser);

                AuthenticatedCall.RunAction(
                    mOrganization, mOrgId, mUser, delegate()
                    {
                        GetAttributeHandler().AddAttributesToObjects(
                            mOrgId,
                            repId,
                            attributeId,
                            new long[] { cset.Id },
                            new string[] { attributeValue },
                            mUser,
                            Constants.IMPLICIT_TRANSACTION,
                            mUser,
                            CmEnvironment.MachineName);
                    });
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Creates a label on a changeset of the named repository, with the given comment.
        /// </summary>
        async Task IRepositoryOperationsForMergebot.CreateLabel(
            string repoName, string labelName, int csetId, string comment)
        {
            await mDevOpsThrottle.WaitAsync("CreateLabel");

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                // The label is a MarkerInfo bound to the repository and pointing at csetId as
                // given. This method does not check the number; the marker handler receives it
                // unchanged.
                MarkerInfo marker = new MarkerInfo();

                marker.RepId = repId;
                marker.Name = labelName;
                marker.Changeset = csetId;
                marker.Comment = comment;

                AuthenticatedCall.RunAction(
                    mOrganization, mOrgId, mUser, delegate()
                    {
                        GetMarkerHandler().CreateMarker(
                            mOrgId,
                            repId,
                            marker,
                            mUser,
                            Constants.IMPLICIT_TRANSACTION,
                            mUser,
                            CmEnvironment.MachineName);
                    });
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Returns true when the attribute exists after the call, whether it was found or created
        /// here.
        /// </summary>
        async Task<bool> IRepositoryOperationsForMergebot.TryCreateAttribute(
            string repoName, string attributeName, string attributeComment)
        {
            await mDevOpsThrottle.WaitAsync("TryCreateAttribute");

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                // An attribute that already exists counts as success. Its comment is left as it
                // is, even if attributeComment differs.
                AttributeInfo attInfo = AuthenticatedCall.RunReadonlyCall(
                    mOrganization, mOrgId, mUser, delegate()
                    {
                        return GetAttributeHandler().GetAttributeInfoByName(
                            mOrgId,
                            repId,
                            attributeName,
                            Constants.IMPLICIT_TRANSACTION,
                            mUser,
                            CmEnvironment.MachineName);
                    });

                if (attInfo != null)
                    return true;

                attInfo = new AttributeInfo();
                attInfo.RepId = repId;
                attInfo.Name = attributeName;
                attInfo.Comment = attributeComment;

                // When creation throws a CmException, the name is looked up again and the result
                // depends on whether it now exists. A concurrent creation of the same attribute
                // therefore still reports success, while any other CmException yields false.
                // Exceptions of other types propagate.
                try
                {
                    AuthenticatedCall.RunWritableCall(
                        mOrganization, mOrgId, mUser, delegate()
                        {
                            return GetAttributeHandler().CreateAttribute(
                                mOrgId,
                                repId,
                                attInfo,
                                mUser,
                                Constants.IMPLICIT_TRANSACTION,
                                mUser,
                                CmEnvironment.MachineName);
                        });

                    return true;
                }
                catch (CmException)
                {
                    attInfo = AuthenticatedCall.RunReadonlyCall(
                        mOrganization, mOrgId, mUser, delegate()
                        {
                            return GetAttributeHandler().GetAttributeInfoByName(
                                mOrgId,
                                repId,
                                attributeName,
                                Constants.IMPLICIT_TRANSACTION,
                                mUser,
                                CmEnvironment.MachineName);
                        });

                    return attInfo != null;
                }
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Returns the branch as the bot's Branch record.
        /// </summary>
        async Task<global::TrunkBot.Branch> IRepositoryOperationsForMergebot.GetBranch(
            string repoName, string branchName, CancellationToken ct)
        {
            // The cancellation token only affects the wait on the throttle. Once the slot is
            // taken, the lookups below run to completion.
            await mDevOpsThrottle.WaitAsync("GetBranch", ct);

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                BranchInfo bInfo = GetBranchInfoFromName(
                    mOrganization, mOrgId, repId, branchName, mUser);

                // Builds the bot-facing branch from the server record. The long id is cast to int,
                // and the owner is the SEID's Data string.
                return new global::TrunkBot.Branch(
                    repoName,
                    (int)bInfo.Id,
                    bInfo.Name,
                    bInfo.Owner.Data,
                    bInfo.Comment);
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Looks the branch up by numeric id; GetBranchInfoFromId throws if no branch has that id.
        /// </summary>
        async Task<string> IRepositoryOperationsForMergebot.GetBranchName(
            string repoName, int branchId, CancellationToken ct)
        {
            await mDevOpsThrottle.WaitAsync("GetBranchName", ct);

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                BranchInfo bInfo = GetBranchInfoFromId(
                    mOrganization, mOrgId, repId, branchId, mUser);

                return bInfo.BranchName;
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Resolves only the repository and returns RepId.ToString for it.
        /// </summary>
        async Task<string> IRepositoryOperationsForMergebot.GetBranchRepId(
            string repoName, string branchName, CancellationToken ct)
        {
            await mDevOpsThrottle.WaitAsync("GetBranchRepId", ct);

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                return repId.ToString();
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Returns the branch id cast to int; an unknown name throws from GetBranchInfoFromName.
        /// </summary>
        async Task<int> IRepositoryOperationsForMergebot.GetBranchId(
            string repoName, string branchName)
        {
            await mDevOpsThrottle.WaitAsync("GetBranchId");

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                return (int)GetBranchInfoFromName(
                    mOrganization, mOrgId, repId, branchName, mUser).Id;
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Returns the Changeset field of the branch info as an int. MergeTo uses the same field as
        /// the destination changeset of a merge.
        /// </summary>
        async Task<int> IRepositoryOperationsForMergebot.GetBranchHead(
            string repoName, string branchName, CancellationToken ct)
        {
            await mDevOpsThrottle.WaitAsync("GetBranchHead", ct);

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                return (int)GetBranchInfoFromName(
                    mOrganization, mOrgId, repId, branchName, mUser).Changeset;
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Reads ParentId from the stored changeset; an unknown changeset number throws.
        /// </summary>
        async Task<int> IRepositoryOperationsForMergebot.GetParentChangesetId(
            string repoName, int csetToQuery)
        {
            await mDevOpsThrottle.WaitAsync("GetParentChangesetId");

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                return (int)GetChangesetInfo(
                    mOrganization, mOrgId, repId, csetToQuery, mUser).ParentId;
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Assembles a ChangesetModel from the changeset plus its branch.
        /// </summary>
        async Task<ChangesetModel> IRepositoryOperationsForMergebot.GetChangeset(
            string repoName, int changesetId, CancellationToken ct)
        {
            await mDevOpsThrottle.WaitAsync("GetChangeset", ct);

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                ChangesetInfo cInfo = GetChangesetInfo(
                    mOrganization, mOrgId, repId, changesetId, mUser);

                // A second lookup turns the changeset's branch id into a name. ChangesetId echoes
                // the requested number while Id comes from the stored record, and Date uses the
                // local timestamp rather than UTC.
                return new ChangesetModel
                {
                    Branch = GetBranchInfoFromId(
                        mOrganization, mOrgId, repId, (int)cInfo.BranchId, mUser).BranchName,
                    Comment = cInfo.Comment,
                    Date = cInfo.LocalTimeStamp,
                    Guid = cInfo.GUID,
                    Id = (int)cInfo.Id,
                    Owner = cInfo.Owner.Data,
                    ChangesetId = changesetId,
                    RepositoryId = repId.ToString(),
                    ParentChangesetId = (int)cInfo.ParentId,
                };
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Lists branches with the prefix whose status attribute holds the resolved value.
        /// </summary>
        async Task<List<global::TrunkBot.Branch>>
            IRepositoryOperationsForMergebot.FindResolvedBranches(
            string repository,
            string prefix,
            string statusAttributeName,
            string resolvedStatusAttributeValue,
            CancellationToken ct)
        {
            await mDevOpsThrottle.WaitAsync("FindResolvedBranches", ct);

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repository, mUser).Id;

                // The branch query ANDs four parts: a name prefix with three casings ORed, a date
                // later than one year before the server's local now, the status attribute id, and
                // the attribute value with three casings ORed.
                Query query = global::WebAdmin.WebApi.Controllers.Queries.QueryBuilder.
                    BuildQuery(EnumQueryObjectType.Branch);
                    
                Condition prefixCond = FindQuery.BuildBranchNamePrefixCondition(
                    prefix);

                Predicate dateCond = FindQuery.BuildPredicate(
                    "date", ">", DateTime.Now.AddYears(-1), 
                    EnumQueryAttributeType.Date);

                long attrId = GetAttributeId(
                    mOrganization, mOrgId, repId, statusAttributeName, mUser);

                Predicate attrCond = FindQuery.BuildPredicate(
                    "attribute", "=", attrId,
                    EnumQueryAttributeType.AttributeTypeCommon);

                Condition attrValueCond = FindQuery.BuildAttributeValueCondition(
                    resolvedStatusAttributeValue);

                Condition cond = new Condition();
                cond.Conditions.Add(prefixCond);
                cond.Conditions.Add(dateCond);
                cond.Conditions.Add(attrCond);
                cond.Conditions.Add(attrValueCond);
                // A Condition pairs n sub-conditions with n-1 operators placed between neighbours,
                // so these four parts take three ANDs. Adding a part needs one more operator.
                cond.Operators.Add("AND");
                cond.Operators.Add("AND");
                cond.Operators.Add("AND");
                query.Conditions = cond;

                IEnumerable<BranchInfo> bInfos = FindQuery.FindObjects<BranchInfo>(
                    mOrganization, mOrgId, repId, query, mUser);

                List<global::TrunkBot.Branch> result = 
                    new List<global::TrunkBot.Branch>();
                
                // Each match becomes a Branch tied to the repository name the caller passed, not
                // to the one stored on the server.
                foreach (BranchInfo bInfo in bInfos)
                {
                    result.Add(new global::TrunkBot.Branch(
                        repository,
                        (int)bInfo.Id,
                        bInfo.Name,
                        bInfo.Owner.Data,
                        bInfo.Comment));
                }

                return result;
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Lists prefixed branches not yet at the merged status, paired with the code review that
        /// targets each of them.
        /// </summary>
        async Task<List<global::TrunkBot.BranchWithReview>>
            IRepositoryOperationsForMergebot.FindPendingBranchesWithReviews(
            string repository,
            string prefix,
            string statusAttributeName,
            string mergedStatusAttributeValue,
            CancellationToken ct)
        {
            await mDevOpsThrottle.WaitAsync("FindPendingBranchesWithReviews", ct);

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repository, mUser).Id;
                // The branch query keeps names with the prefix and dates within the last year. It
                // also keeps only branches whose status attribute is missing or holds none of the
                // three casings of the merged value.
                Condition prefixCond = FindQuery.BuildBranchNamePrefixCondition(
                    prefix);

                Predicate dateCond = FindQuery.BuildPredicate(
                    "date", ">", DateTime.Now.AddYears(-1),
                    EnumQueryAttributeType.Date);

                long attrId = GetAttributeId(
                    mOrganization, mOrgId, repId, statusAttributeName, mUser);

                Condition attrCond = FindQuery.BuildMissingAttributeValueCondition(
                        attrId, mergedStatusAttributeValue);

                Condition cond = new Condition();
                cond.Conditions.Add(prefixCond);
                cond.Conditions.Add(dateCond);
                cond.Conditions.Add(attrCond);
                cond.Operators.Add("AND");
                cond.Operators.Add("AND");

                Query query = global::WebAdmin.WebApi.Controllers.Queries.QueryBuilder.
                    BuildQuery(EnumQueryObjectType.Branch);
                query.Conditions = cond;

                IEnumerable<BranchInfo> bInfos = 
                    FindQuery.FindObjects<BranchInfo>(
                        mOrganization, mOrgId, repId, query, mUser);

                // Returns early when no branch matches, so the review query never runs.
                if (!bInfos.Any())
                    return new List<global::TrunkBot.BranchWithReview>();

                Query queryReviews = global::WebAdmin.WebApi.Controllers.Queries.QueryBuilder.
                    BuildQuery(EnumQueryObjectType.Review);

                // All reviews in the repository that target branches are fetched, not only those
                // on the matched branches. The join with the branch list happens in memory below.
                queryReviews.Conditions = FindQuery.BuildPredicate(
                    "TargetType", "=", (int)ObjectType.Branch,
                    EnumQueryAttributeType.ReviewTargetType);

                IEnumerable<ReviewInfo> reviewsInfo = FindQuery.FindObjects<ReviewInfo>(
                    mOrganization, mOrgId, repId, queryReviews, mUser);

                if (!reviewsInfo.Any())
                    return new List<global::TrunkBot.BranchWithReview>();

                // Maps each target branch id to its review. When several reviews target one
                // branch, the last one the query returned wins, so each branch carries at most one
                // review.
                Dictionary<long, ReviewInfo> reviewsMap = new();
                foreach (ReviewInfo reviewInfo in reviewsInfo)
                {
                    reviewsMap[reviewInfo.TargetId] = reviewInfo;
                }

                List<global::TrunkBot.BranchWithReview> result = new();
                foreach (BranchInfo bInfo in bInfos)
                {
                    // Branches without a review are dropped, so every entry in the result has both
                    // a branch and a review.
                    if (!reviewsMap.TryGetValue(bInfo.Id, out ReviewInfo reviewInfo))
                        continue;

                    global::TrunkBot.BranchWithReview branchWithReview =
                        new global::TrunkBot.BranchWithReview();
                    
                    branchWithReview.Branch = new global::TrunkBot.Branch(
                        repository,
                        (int)bInfo.Id,
                        bInfo.Name,
                        bInfo.Owner.Data,
                        bInfo.Comment);

                    // The review's status id is converted by TranslateCodeReviewStatus into the
                    // bot's status form. The review is linked to the branch through its id.
                    branchWithReview.Review = new global::TrunkBot.Review(
                        repository,
                        (int)reviewInfo.Id,
                        (int)bInfo.Id,
                        TranslateCodeReviewStatus.Translate(reviewInfo.StatusId),
                        reviewInfo.Title);

                    result.Add(branchWithReview);
                }

                return result;
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Returns all labels whose date falls between start and end.
        /// </summary>
        async Task<List<Label>>
            IRepositoryOperationsForMergebot.FindLabelsBetweenDate(
            string repoName, DateTime start, DateTime end)
        {
            await mDevOpsThrottle.WaitAsync("FindLabelsBetweenDate");

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                // A single between predicate over the marker date, with start and end as its two
                // operands.
                Predicate datePredicate = FindQuery.BuildBetweenDatePredicate(
                    "date", start, end);

                Query query = global::WebAdmin.WebApi.Controllers.Queries.QueryBuilder.
                    BuildQuery(EnumQueryObjectType.Marker);
                query.Conditions = datePredicate;

                IEnumerable<MarkerInfo> mInfos = FindQuery.FindObjects<MarkerInfo>(
                    mOrganization, mOrgId, repId, query, mUser);

                // Count enumerates the cast sequence once to size the list, and the loop
                // enumerates it again. Each label carries the UTC timestamp.
                List<Label> result =
                    new List<Label>(mInfos.Count());

                foreach (MarkerInfo mInfo in mInfos)
                {
                    result.Add(new Label(
                        mInfo.Name, mInfo.UtcTimeStamp, (int)mInfo.Changeset));
                }

                return result;
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Finds the newest label with the prefix that carries the published attribute at the
        /// published value.
        /// </summary>
        async Task<Label> IRepositoryOperationsForMergebot.FindLastPublishedLabel(
            string repoName, string prefix,
            string plasticPublishedAttrName, string publishedStatusAttrValue)
        {
            await mDevOpsThrottle.WaitAsync("FindLastPublishedLabel");

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                // The label query ANDs four parts: name like prefix followed by %, a date within
                // the last year, the attribute id, and the attribute value with three casings
                // ORed.
                long attributeId = GetAttributeId(
                    mOrganization, mOrgId, repId, plasticPublishedAttrName, mUser);
                    
                Predicate idAttributeCondition = FindQuery.BuildPredicate(
                    "attribute", "=", attributeId,
                    EnumQueryAttributeType.AttributeTypeCommon);

                Condition attrValueCond = FindQuery.BuildAttributeValueCondition(
                    publishedStatusAttrValue);

                Predicate prefixCond = FindQuery.BuildPredicate(
                    "name", "like", prefix + "%", EnumQueryAttributeType.MarkerName);

                Predicate dateCond = FindQuery.BuildPredicate(
                    "date", ">", DateTime.Now.AddYears(-1), EnumQueryAttributeType.Date);

                Condition cond = new Condition();
                cond.Conditions.Add(prefixCond);
                cond.Conditions.Add(dateCond);
                cond.Conditions.Add(idAttributeCondition);
                cond.Conditions.Add(attrValueCond);
                cond.Operators.Add("AND");
                cond.Operators.Add("AND");
                cond.Operators.Add("AND");

                Query query = global::WebAdmin.WebApi.Controllers.Queries.QueryBuilder.
                    BuildQuery(EnumQueryObjectType.Marker);
                    
                query.Conditions = cond;

                IEnumerable<MarkerInfo> mInfos = FindQuery.FindObjects<MarkerInfo>(
                    mOrganization, mOrgId, repId, query, mUser);

                // Returns null when nothing matches, so callers have to handle a missing label.
                if (!mInfos.Any())
                    return null;

                // Picks the marker with the latest UTC timestamp. OrderByDescending is stable, so
                // on a tie the first marker the query returned wins.
                MarkerInfo lastMarker = mInfos.
                    OrderByDescending(l => l.UtcTimeStamp).First();

                return new Label(
                    lastMarker.Name, lastMarker.UtcTimeStamp, (int)lastMarker.Changeset);
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Returns true when an attribute with this name exists in the repository.
        /// </summary>
        async Task<bool> IRepositoryOperationsForMergebot.ExistsAttributeName(
            string repository, string attributeName)
        {
            await mDevOpsThrottle.WaitAsync("ExistsAttributeName");

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repository, mUser).Id;

                AttributeInfo attributeInfo = AuthenticatedCall.RunReadonlyCall(
                    mOrganization, mOrgId, mUser,  delegate()
                    {
                        return GetAttributeHandler().GetAttributeInfoByName(
                            mOrgId,
                            repId,
                            attributeName,
                            Constants.IMPLICIT_TRANSACTION,
                            mUser,
                            CmEnvironment.MachineName);
                    });

                return attributeInfo != null;
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Finds the newest label matching a name pattern, optionally limited to labels after a
        /// date.
        /// </summary>
        async Task<Label> IRepositoryOperationsForMergebot.FindMostRecentLabel(
            string repository, DateTime limitQuerySince, string pattern)
        {
            await mDevOpsThrottle.WaitAsync("FindMostRecentLabel");

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repository, mUser).Id;

                Query query = global::WebAdmin.WebApi.Controllers.Queries.QueryBuilder.
                    BuildQuery(EnumQueryObjectType.Marker);

                // The pattern is used exactly as given for the like match. No % is appended,
                // unlike the prefix-based searches.
                Predicate condition = FindQuery.BuildPredicate(
                    "name", "like", pattern, EnumQueryAttributeType.MarkerName);

                query.Conditions = condition;

                // DateTime.MinValue means no lower bound. Any other value wraps the name predicate
                // and a date-after predicate in one AND condition.
                if (limitQuerySince != DateTime.MinValue)
                {
                    Predicate since = FindQuery.BuildPredicate(
                        "date", ">", limitQuerySince, EnumQueryAttributeType.Date);

                    Condition cond = new Condition();
                    cond.Conditions.Add(condition);
                    cond.Conditions.Add(since);
                    cond.Operators.Add("AND");
                    query.Conditions = cond;
                }

                IEnumerable<MarkerInfo> mInfos = FindQuery.FindObjects<MarkerInfo>(
                    mOrganization, mOrgId, repId, query, mUser);

                if (!mInfos.Any())
                    return null;

                MarkerInfo lastMarker = mInfos.
                    OrderByDescending(l => l.UtcTimeStamp).First();

                // Sorting uses the UTC timestamp, but the returned label carries the local
                // timestamp.
                return new Label(
                    lastMarker.Name,
                    lastMarker.LocalTimeStamp,
                    (int)lastMarker.Changeset);
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Finds the newest label with the prefix, filtered by branch and by date within the last
        /// year.
        /// </summary>
        async Task<Label> IRepositoryOperationsForMergebot.FindLastLabelInBranch(
            string repoName, string branchName, string prefix)
        {
            await mDevOpsThrottle.WaitAsync("FindLastLabelInBranch");

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                // GetBranchIdFromName returns -1 instead of throwing for an unknown branch. The id
                // goes into the branch predicate either way.
                long brId = GetBranchIdFromName(
                    mOrganization, mOrgId, repId, branchName, mUser);

                Predicate branchCond = FindQuery.BuildPredicate(
                    "branch", "=", brId, EnumQueryAttributeType.MarkerBranch);

                Predicate prefixCond = FindQuery.BuildPredicate(
                    "name", "like", prefix + "%", EnumQueryAttributeType.MarkerName);

                Predicate dateCond = FindQuery.BuildPredicate(
                    "date", ">", DateTime.Now.AddYears(-1), EnumQueryAttributeType.Date);

                // Three ANDed parts: the name prefix, the one-year date window and the branch.
                Condition cond = new Condition();
                cond.Conditions.Add(prefixCond);
                cond.Conditions.Add(dateCond);
                cond.Conditions.Add(branchCond);
                cond.Operators.Add("AND");
                cond.Operators.Add("AND");

                Query query = global::WebAdmin.WebApi.Controllers.Queries.QueryBuilder.
                    BuildQuery(EnumQueryObjectType.Marker);
                query.Conditions = cond;

                IEnumerable<MarkerInfo> mInfos = FindQuery.FindObjects<MarkerInfo>(
                    mOrganization, mOrgId, repId, query, mUser);

                if (!mInfos.Any())
                    return null;

                MarkerInfo lastMarker = mInfos.OrderByDescending(l => l.UtcTimeStamp).First();

                return new Label(
                    lastMarker.Name, lastMarker.UtcTimeStamp, (int)lastMarker.Changeset);
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Lists the source branch name of each merge into branchName made after date.
        /// </summary>
        async Task<List<string>>
            IRepositoryOperationsForMergebot.FindIntegratedBranchesFromDate(
                string repoName,
                string branchName,
                DateTime date)
        {
            await mDevOpsThrottle.WaitAsync("FindIntegratedBranchesFromDate");

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                long branchId = GetBranchIdFromName(
                    mOrganization, mOrgId, repId, branchName, mUser);

                Predicate dstBranchCond = FindQuery.BuildPredicate(
                    "dstbranch", "=", branchId, EnumQueryAttributeType.MergeDstBranch);

                // Merges are queried as links of the link type named "merge", whose id is looked
                // up here. When no such link type exists, there is nothing to match and an empty
                // list is returned.
                LinkInfo mergeLinkInfo = AuthenticatedCall.RunReadonlyCall(
                    mOrganization, mOrgId, mUser, delegate()
                    {
                        return GetLinkHandler().GetLinkInfoByName(
                            mOrgId,
                            repId,
                            "merge",
                            Constants.IMPLICIT_TRANSACTION,
                            mUser,
                            CmEnvironment.MachineName);
                    });

                if (mergeLinkInfo == null)
                    return new List<string>();

                Predicate linkTypeCond = FindQuery.BuildPredicate(
                    "type", "=", mergeLinkInfo.Id, EnumQueryAttributeType.LinkType);

                // Keeps merges dated after the given date whose destination is the branch.
                Predicate dateCond = FindQuery.BuildPredicate(
                    "date", ">", date, EnumQueryAttributeType.Date);

                Condition cond = new Condition();
                cond.Conditions.Add(linkTypeCond);
                cond.Conditions.Add(dateCond);
                cond.Conditions.Add(dstBranchCond);
                cond.Operators.Add("AND");
                cond.Operators.Add("AND");

                Query query = global::WebAdmin.WebApi.Controllers.Queries.QueryBuilder.
                    BuildQuery(EnumQueryObjectType.Merge);
                query.Conditions = cond;

                IEnumerable<MergeLinkRealizationInfo> mInfos =
                    FindQuery.FindObjects<MergeLinkRealizationInfo>(
                        mOrganization, mOrgId,
                        repId, query, mUser);

                List<string> result = new List<string>();

                if (!mInfos.Any())
                    return result;

                // Each merge's source object is cast to ChangesetExtendedInfo to read its branch
                // name. One entry is added per merge, so a branch merged twice appears twice.
                result.AddRange(mInfos.Select(m =>
                    ((ChangesetExtendedInfo)m.SourceObject).BranchName));

                return result;
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Merges the current head of sourceBranch into destinationBranch.
        /// </summary>
        async Task<MergeToResponse> IRepositoryOperationsForMergebot.MergeBranchTo(
            string repoName,
            string sourceBranch,
            string destinationBranch,
            string comment,
            MergeToOptions options,
            EncryptionType encryptionType,
            string encryptionPassword)
        {
            await mDevOpsThrottle.WaitAsync("MergeBranchTo");

            try
            {
                RepositoryInfo repInfo = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser);

                // The merge source is the head changeset of the source branch at this moment.
                // Later check-ins on that branch are not part of this merge.
                long srcCsetId = GetBranchInfoFromName(
                    mOrganization,
                    mOrgId,
                    repInfo.Id,
                    sourceBranch,
                    mUser).Changeset;

                // BuildMergeSource throws when the destination branch is unknown, and that
                // exception leaves this method. Failures inside DoMerge are instead returned as an
                // Error response.
                MergeSource mergeSource = MergeTo.BuildMergeSource(
                    mOrganization, mOrgId,
                    repInfo, srcCsetId, destinationBranch, options, mUser);

                EncryptionSettings encryptionSettings = BuildEncryptionInfo(
                    encryptionType, encryptionPassword);

                return MergeTo.DoMerge(
                    mOrganization, mOrgId,
                    mergeSource, comment, encryptionSettings, mUser);
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Merges a shelve into destinationBranch; the result cannot itself be a shelve.
        /// </summary>
        async Task<MergeToResponse> IRepositoryOperationsForMergebot.MergeShelveTo(
            string repoName,
            int shelveId,
            string destinationBranch,
            string comment,
            MergeToOptions options,
            EncryptionType encryptionType,
            string encryptionPassword)
        {
            await mDevOpsThrottle.WaitAsync("MergeShelveTo");

            try
            {
                // The option check runs before any lookup. The throw still releases the throttle
                // through finally.
                if ((options & MergeToOptions.CreateShelve) == MergeToOptions.CreateShelve)
                    throw new NotSupportedException(
                        "Shelve cannot be created from a shelve source");

                RepositoryInfo repInfo = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser);

                // The shelve is read as the changeset with the negated number, so shelve 7 becomes
                // changeset -7. Its ChangesetId then serves as the merge source.
                long srcCsetId = GetChangesetInfo(
                    mOrganization, mOrgId, repInfo.Id, -shelveId, mUser).ChangesetId;

                MergeSource mergeSource = MergeTo.BuildMergeSource(
                    mOrganization, mOrgId,
                    repInfo, srcCsetId, destinationBranch, options, mUser);

                EncryptionSettings encryptionSettings = BuildEncryptionInfo(
                    encryptionType, encryptionPassword);

                return MergeTo.DoMerge(
                    mOrganization, mOrgId,
                    mergeSource, comment, encryptionSettings, mUser);
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Returns null, meaning no encryption, when the password is null or empty, even if an AES
        /// type was requested, and also for Unencrypted. Each AES type maps one to one onto the
        /// compression type of the same name; any other value throws NotSupportedException. For
        /// example, Aes192 with a non-empty password yields settings for EnumCompressionType.Aes192
        /// and that password.
        /// </summary>
        static EncryptionSettings BuildEncryptionInfo(
            EncryptionType encryptionType, string encryptionPassword)
        {
            if (string.IsNullOrEmpty(encryptionPassword))
                return null;

            if (encryptionType == EncryptionType.Unencrypted)
                return null;

            EnumCompressionType csParams;
            switch (encryptionType)
            {
                case EncryptionType.Aes128:
                    csParams = EnumCompressionType.Aes128;
                    break;

                case EncryptionType.Aes192:
                    csParams = EnumCompressionType.Aes192;
                    break;

                case EncryptionType.Aes256:
                    csParams = EnumCompressionType.Aes256;
                    break;

                default:
                    throw new NotSupportedException(
                        $"Not supported encryption type {encryptionType}");
            }

            return new EncryptionSettings(csParams, encryptionPassword);
        }

        /// <summary>
        /// Removes a shelve from the repository.
        /// </summary>
        async Task IRepositoryOperationsForMergebot.DeleteShelve(
            string repoName, int shelveId)
        {
            await mDevOpsThrottle.WaitAsync("DeleteShelve");

            try
            {
                RepId repId = GetRepositoryInfo(
                        mOrganization, mOrgId, repoName, mUser).Id;

                AuthenticatedCall.RunAction(
                    mOrganization, mOrgId, mUser, delegate()
                    {
                        // Shelve 7 is deleted as changeset -7, the same negated numbering that
                        // MergeShelveTo and DiffShelve use.
                        GetItemHandler().DeleteChangeset(
                            mOrgId,
                            repId,
                            -shelveId,
                            Constants.IMPLICIT_TRANSACTION,
                            mUser,
                            CmEnvironment.MachineName);
                    });
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Reports whether the organization's merge rules let sourceBranchName merge into
        /// destinationBranchName.
        /// </summary>
        async Task<bool> IRepositoryOperationsForMergebot.IsMergeAllowed(
            string repoName, string sourceBranchName, string destinationBranchName,
            CancellationToken ct)
        {
            await mDevOpsThrottle.WaitAsync("IsMergeAllowed", ct);

            try
            {
                // Blank names return false before any repository lookup, so an unset branch never
                // counts as mergeable.
                if (string.IsNullOrWhiteSpace(sourceBranchName) ||
                    string.IsNullOrWhiteSpace(destinationBranchName))
                    return false;

                // Rules are read for the whole organization from the merge-rules store. CheckMerge
                // then evaluates them for this source and destination, with the attribute and item
                // handlers supplied.
                MergeRuleOperations mergeRuleOperations = new MergeRuleOperations(
                    GetAttributeHandler(), GetItemHandler());

                IStoreMergeRules storage = StoreMergeRulesService.Get();
                MergeRule[] rules = storage.Read(mOrganization);
                RepositoryInfo repInfo = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser);

                BranchInfo src = GetBranchInfoFromName(
                    mOrganization, mOrgId, repInfo.Id, sourceBranchName, mUser);
                BranchInfo dst = GetBranchInfoFromName(
                    mOrganization, mOrgId, repInfo.Id, destinationBranchName, mUser);

                CheckMerge.Result result = AuthenticatedCall.RunReadonlyCall(
                    mOrganization, mOrgId, mUser, delegate()
                    {
                        return CheckMerge.CanTakePlace(
                            mOrgId,
                            repInfo,
                            src,
                            dst,
                            rules,
                            Constants.IMPLICIT_TRANSACTION,
                            mUser, CmEnvironment.MachineName,
                            mergeRuleOperations);
                    });

                // Only CheckMerge.Result.OK permits the merge; any other result becomes false.
                return result == CheckMerge.Result.OK;
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Lists the paths a shelve changes relative to its parent changeset.
        /// </summary>
        async Task<List<string>> IRepositoryOperationsForMergebot.DiffShelve(
            string repoName, int shelveId)
        {
            await mDevOpsThrottle.WaitAsync("DiffShelve");

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                // The shelve is fetched directly rather than through GetChangesetInfo, so a
                // missing shelve reports its shelve number in the message.
                ChangesetInfo shelveCset = AuthenticatedCall.RunReadonlyCall(
                        mOrganization, mOrgId, mUser, delegate()
                        {
                            return GetItemHandler().GetChangesetInfo(
                                mOrgId,
                                repId,
                                -shelveId,
                                Constants.IMPLICIT_TRANSACTION,
                                mUser,
                                CmEnvironment.MachineName);
                        });

                if (shelveCset == null)
                    throw new Exception(string.Format(
                        "The shelve {0} was not found (user:{1}).",
                        shelveId, mUser.Data));

                // Diffs from the shelve's parent to the shelve itself. Changed xlinks are expanded
                // into paths inside their target repositories.
                return Diff.GetDiffPaths(
                    mOrganization,
                    mOrgId,
                    repId,
                    shelveCset.ParentId,
                    shelveCset.ChangesetId,
                    mUser,
                    GetItemHandler());
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Lists paths that differ between two changesets, with xlinks expanded.
        /// </summary>
        async Task<List<string>> IRepositoryOperationsForMergebot.DiffChangesets(
            string repoName, int srcCsetId, int dstCsetId)
        {
            await mDevOpsThrottle.WaitAsync("DiffChangesets");

            try
            {
                RepId repId = GetRepositoryInfo(
                    mOrganization, mOrgId, repoName, mUser).Id;

                return Diff.GetDiffPaths(
                    mOrganization,
                    mOrgId,
                    repId,
                    srcCsetId,
                    dstCsetId,
                    mUser,
                    GetItemHandler());
            }
            finally
            {
                mDevOpsThrottle.Release();
            }
        }

        /// <summary>
        /// Resolves a repository by name within the organization and throws when it is absent. The
        /// public operations call this first, so an unknown repository name fails them with this
        /// message.
        /// </summary>
        static RepositoryInfo GetRepositoryInfo(
            string organization, uint orgId, string repoName, SEID user)
        {
            RepositoryInfo repInfo = AuthenticatedCall.RunReadonlyCall(
                organization, orgId, user, delegate()
                {
                    return GetRepositoryHandler().GetRepositoryInfo(
                        orgId,
                        repoName,
                        user,
                        CmEnvironment.MachineName);
                });

            if (repInfo == null)
                throw new Exception(string.Format(
                    "The repository '{0}' was not found (user:{1}).", repoName, user.Data));

            return repInfo;
        }

        /// <summary>
        /// Throws for an unknown branch name, unlike GetBranchIdFromName, which returns -1.
        /// </summary>
        static BranchInfo GetBranchInfoFromName(
            string organization, uint orgId, RepId repId, string branchName, SEID user)
        {
            BranchInfo bInfo = AuthenticatedCall.RunReadonlyCall(
                organization, orgId, user, delegate()
                {
                    return GetBranchHandler().GetBranchInfoByName(
                        orgId,
                        repId,
                        branchName,
                        Constants.IMPLICIT_TRANSACTION,
                        user,
                        CmEnvironment.MachineName);
                });

            if (bInfo == null)
                throw new Exception(string.Format(
                    "The branch '{0}' was not found (user:{1}).", branchName, user.Data));

            return bInfo;
        }

        /// <summary>
        /// Same lookup as GetBranchInfoFromName, but a missing branch yields -1 instead of an
        /// exception.
        /// </summary>
        static long GetBranchIdFromName(
            string organization, uint orgId, RepId repId, string branchName, SEID user)
        {
            BranchInfo bInfo = AuthenticatedCall.RunReadonlyCall(
                organization, orgId, user, delegate()
                {
                    return GetBranchHandler().GetBranchInfoByName(
                        orgId,
                        repId,
                        branchName,
                        Constants.IMPLICIT_TRANSACTION,
                        user,
                        CmEnvironment.MachineName);
                });

            if (bInfo == null)
                return -1;

            return bInfo.Id;
        }

        /// <summary>
        /// Returns the attribute's id, or -1 when no attribute has that name. Callers that write
        /// values treat -1 as an error.
        /// </summary>
        static long GetAttributeId(
            string organization,
            uint orgId,
            RepId repId,
            string attributeName,
            SEID user)
        {
            AttributeInfo attInfo = AuthenticatedCall.RunReadonlyCall(
                organization, orgId, user, delegate()
                {
                    return GetAttributeHandler().GetAttributeInfoByName(
                        orgId,
                        repId,
                        attributeName,
                        Constants.IMPLICIT_TRANSACTION,
                        user,
                        CmEnvironment.MachineName);
                });

            if (attInfo == null)
                return -1;

            return attInfo.Id;
        }

        /// <summary>
        /// Throws for an unknown branch id; the int id is widened to long for the handler.
        /// </summary>
        static BranchInfo GetBranchInfoFromId(
            string organization, uint orgId, RepId repId, int branchId, SEID user)
        {
            BranchInfo bInfo = AuthenticatedCall.RunReadonlyCall(
                organization, orgId, user, delegate()
                {
                    return GetBranchHandler().GetBranchInfo(
                        orgId,
                        repId,
                        (long)branchId,
                        Constants.IMPLICIT_TRANSACTION,
                        user,
                        CmEnvironment.MachineName);
                });

            if (bInfo != null)
                return bInfo;

            throw new Exception(string.Format(
                "The branch id {0} was not found (user:{1}).",
                branchId, user.Data));
        }

        /// <summary>
        /// Throws for an unknown changeset number. Negative numbers reach the handler unchanged,
        /// which is how shelves are looked up elsewhere.
        /// </summary>
        static ChangesetInfo GetChangesetInfo(
            string organization, uint orgId, RepId repId, int changesetId, SEID user)
        {
            ChangesetInfo cInfo = AuthenticatedCall.RunReadonlyCall(
                organization, orgId, user, delegate()
                {
                    return GetItemHandler().GetChangesetInfo(
                        orgId,
                        repId,
                        (long)changesetId,
                        Constants.IMPLICIT_TRANSACTION,
                        user,
                        CmEnvironment.MachineName);
                });

            if (cInfo != null)
                return cInfo;

            throw new Exception(string.Format(
                "The changeset {0} was not found (user:{1}).", changesetId, user.Data));
        }

        /// <summary>
        /// Each handler is looked up by its service name in ServiceGarage on every call and cast to
        /// its interface. Nothing is cached, so each operation uses whatever is registered at that
        /// moment.
        /// </summary>
        static IServerAttributeHandler GetAttributeHandler()
        {
            return (IServerAttributeHandler)(
                ServiceGarage.Get().FindExternalService("AttributeHandler"));
        }

        static IServerBranchHandler GetBranchHandler()
        {
            return (IServerBranchHandler)(
                ServiceGarage.Get().FindExternalService("BranchHandler"));
        }

        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)(
                ServiceGarage.Get().FindExternalService("ItemHandler"));
        }

        static IServerMarkerHandler GetMarkerHandler()
        {
            return (IServerMarkerHandler)(
                ServiceGarage.Get().FindExternalService("MarkerHandler"));
        }

        static IServerRepositoryHandler GetRepositoryHandler()
        {
            return (IServerRepositoryHandler)(
                ServiceGarage.Get().FindExternalService("RepositoryHandler"));
        }

        static IServerTriggerHandler GetTriggerHandler()
        {
            return (IServerTriggerHandler)(
                ServiceGarage.Get().FindExternalService("TriggerHandler"));
        }

        static IServerLinkHandler GetLinkHandler()
        {
            return (IServerLinkHandler)(
                ServiceGarage.Get().FindExternalService("LinkHandler"));
        }

        /// <summary>
        /// Returns the first realization's Value. A null or empty list, or a null first entry,
        /// yields string.Empty, so callers cannot tell an unset attribute from an empty value.
        /// </summary>
        static string GetAttributeValue(
            IList<AttributeRealizationInfo> attRealizationInfos)
        {
            if (attRealizationInfos == null || attRealizationInfos.Count == 0)
                return string.Empty;

            if (attRealizationInfos[0] == null)
                return string.Empty;

            return attRealizationInfos[0].Value;
        }

        /// <summary>
        /// Lists changed paths between two changesets and follows changed xlinks, putting each
        /// xlink's path in front of the paths found in its target repository.
        /// </summary>
        static class Diff
        {
            internal static List<string> GetDiffPaths(
                string organization,
                uint orgId,
                RepId repId,
                long srcCsetId,
                long dstCsetId,
                SEID user,
                IServerItemHandler itemHandler)
            {
                List<string> result = new();

                List<Difference> diffs = RunDiff(
                    organization,
                    orgId,
                    repId,
                    srcCsetId,
                    dstCsetId,
                    user,
                    itemHandler);

                // With no differences, the empty list is returned and no xlink work happens.
                if (!diffs.Any())
                    return result;

                // Every top-level path goes into the result, including the xlinks themselves.
                // Xlink changes are also queued for expansion.
                Queue<DiffXlinkChanged> xlinksToDiff = new();
                foreach (Difference diff in diffs)
                {
                    result.Add(diff.Path);
                    if (diff is DiffXlinkChanged xlinkDiff)
                        xlinksToDiff.Enqueue(xlinkDiff);
                }

                WalkXlinkDiffs(
                    organization,
                    orgId,
                    xlinksToDiff,
                    user,
                    itemHandler,
                    result);

                return result;
            }

            /// <summary>
            /// Breadth-first walk over the queue. Each dequeued xlink can enqueue further xlinks
            /// found in its target repository, so nested xlinks are expanded at any depth until the
            /// queue is empty.
            /// </summary>
            static void WalkXlinkDiffs(
                string organization,
                uint orgId,
                Queue<DiffXlinkChanged> xlinksToDiff,
                SEID user,
                IServerItemHandler itemHandler,
                List<string> result)
            {
                IServerRepositoryHandler repositoryHandler = GetRepositoryHandler();
                while (xlinksToDiff.Count > 0)
                {
                    DiffXlinkChanged currentXlinkToDiff = xlinksToDiff.Dequeue();

                    // Only xlinks to a repository on the same server, with a previous version and
                    // changed content, are expanded. Any other xlink keeps only its own path in
                    // the result.
                    if (!currentXlinkToDiff.Xlink.RelativeServer)
                        continue;

                    if (currentXlinkToDiff.BaseXlink == null)
                        continue;

                    if (!currentXlinkToDiff.Xlink.RelativeServer)
                        continue;

                    if (!currentXlinkToDiff.IsContentChanged)
                        continue;

                    // The target repository is looked up by the name in the xlink's repository
                    // spec, in the same organization. When it cannot be found, a warning is logged
                    // and that xlink is not expanded.
                    RepositoryInfo repInfo = AuthenticatedCall.RunReadonlyCall(
                        organization, orgId, user, delegate()
                        {
                            return repositoryHandler.GetRepositoryInfo(
                                orgId,
                                currentXlinkToDiff.Xlink.RepSpec.Name,
                                user,
                                CmEnvironment.MachineName);
                        });

                    if (repInfo == null)
                    {
                        mLog.WarnFormat(
                            "Cannot resolve repo {0} for xlink '{1}' (user:{2}).",
                            currentXlinkToDiff.Xlink.RepSpec.Name,
                            currentXlinkToDiff.Path,
                            user.Data);
                        continue;
                    }

                    // Turns the previous and current xlink changeset GUIDs into changeset numbers
                    // in the target repository. On failure the helper has already logged a
                    // warning, and the xlink is skipped.
                    if (!TryResolveChangesetsFromXlinkDiff(
                            organization,
                            orgId,
                            repInfo.Id,
                            currentXlinkToDiff,
                            user,
                            itemHandler,
                            out long srcCsetId,
                            out long dstCsetId))
                        continue;

                    List<Difference> diffs = RunDiff(
                        organization,
                        orgId,
                        repInfo.Id,
                        srcCsetId,
                        dstCsetId,
                        user,
                        itemHandler);

                    if (!diffs.Any())
                        continue;

                    foreach (Difference diff in diffs)
                    {
                        // Inner paths are appended to the xlink's path: an xlink at /lib with an
                        // inner change /src/a.cs yields /lib/src/a.cs.
                        result.Add(currentXlinkToDiff.Path + diff.Path);
                        if (diff is not DiffXlinkChanged xlinkDiff)
                            continue;

                        // A nested xlink's path is rewritten to the full prefixed path before it
                        // is queued, so its own inner paths carry the whole chain. An inner xlink
                        // /ext becomes /lib/ext, and a file inside it becomes /lib/ext/file.
                        xlinkDiff.SetPath(currentXlinkToDiff.Path + xlinkDiff.Path);
                        xlinksToDiff.Enqueue(xlinkDiff);
                    }
                }
            }

            /// <summary>
            /// Runs a plain diff between two changesets with no modifiers and a null extra
            /// argument, and returns its Diffs list unchanged.
            /// </summary>
            static List<Difference> RunDiff(
                string organization,
                uint orgId,
                RepId repId,
                long srcCsetId,
                long dstCsetId,
                SEID user,
                IServerItemHandler itemHandler)
            {
                DiffResult diffResult = AuthenticatedCall.RunReadonlyCall(
                    organization,
                    orgId,
                    user,
                    delegate()
                    {
                        return itemHandler.Diff(
                            orgId,
                            repId,
                            srcCsetId,
                            dstCsetId,
                            DiffModifiers.None,
                            null,
                            Constants.IMPLICIT_TRANSACTION,
                            user,
                            CmEnvironment.MachineName);
                    });

                return diffResult.Diffs;
            }

            /// <summary>
            /// Resolves both GUIDs in one handler call and reads the results by index, with
            /// changesets[i] expected to match csetsToResolve[i] and a null entry for a GUID not
            /// found. The base xlink gives the source changeset and the current xlink gives the
            /// destination.
            /// </summary>
            static bool TryResolveChangesetsFromXlinkDiff(
                string organization,
                uint orgId,
                RepId repId,
                DiffXlinkChanged xlinkDiff,
                SEID user,
                IServerItemHandler itemHandler,
                out long srcCsetId,
                out long dstCsetId)
            {
                List<Guid> csetsToResolve = new()
                {
                    xlinkDiff.BaseXlink.ChangesetGuid,
                    xlinkDiff.Xlink.ChangesetGuid,
                };

                IList<ChangesetInfo> changesets =
                    AuthenticatedCall.RunReadonlyCall(
                        organization, orgId, user, delegate()
                        {
                            return itemHandler.
                                GetChangesetsInfo(
                                    orgId,
                                    repId,
                                    csetsToResolve,
                                    Constants.IMPLICIT_TRANSACTION,
                                    user,
                                    CmEnvironment.MachineName);
                        });

                for (int i = 0; i < csetsToResolve.Count; i++)
                {
                    if (changesets[i] != null)
                        continue;

                    // Both out values are set to -1 before the early return, as C# requires for
                    // out parameters.
                    srcCsetId = -1;
                    dstCsetId = -1;

                    mLog.WarnFormat(
                        "The cset guid {0} for xlink '{1}' was not found (user:{2}).",
                        csetsToResolve[i],
                        xlinkDiff.Path,
                        user.Data);
                    return false;
                }

                srcCsetId = changesets[0].ChangesetId;
                dstCsetId = changesets[1].ChangesetId;
                return true;
            }
        }

        static class MergeTo
        {
            /// <summary>
            /// Runs the merge in a writable call and converts its result into a response. For a
            /// regular merge, a fresh GUID links the merge to the after-triggers, which run
            /// afterwards with that same GUID. Any exception, whether from the merge, the status
            /// conversion or the triggers, is caught and returned as an Error response with its
            /// message.
            /// </summary>
            internal static MergeToResponse DoMerge(
                string organization,
                uint orgId,
                MergeSource mergeSource,
                string comment,
                EncryptionSettings encryptionSettings,
                SEID user)
            {
                try
                {
                    Guid triggersGuid = Guid.NewGuid();
                    // A shelve merge passes Guid.Empty instead of the trigger GUID and returns
                    // before the after-triggers.
                    bool bIsShelveMergeTo =
                        MergeOptionsChecker.IsOptionSet(
                            mergeSource.mergeOptions, MergeOptions.CreateShelve);

                    MergeToResult mergeToResult = AuthenticatedCall.RunWritableCall(
                        organization, orgId, user, delegate()
                        {
                            return GetItemHandler().
                                InternalMergeToWithEncryption(
                                    orgId,
                                    mergeSource,
                                    comment,
                                    bIsShelveMergeTo ? Guid.Empty : triggersGuid,
                                    encryptionSettings,
                                    Constants.IMPLICIT_TRANSACTION,
                                    user,
                                    CmEnvironment.MachineName);
                        });

                    // The result is converted before the triggers run, so an unsupported merge
                    // status throws here and the triggers are skipped.
                    MergeToResponse mergeResponse = GetResponseFromMergeToResult(
                        mergeToResult, bIsShelveMergeTo);

                    if (bIsShelveMergeTo)
                        return mergeResponse;

                    AuthenticatedCall.RunAction(organization, orgId, user, delegate()
                    {
                        GetTriggerHandler().ExecuteAfterTrigger(
                            orgId,
                            triggersGuid,
                            Constants.IMPLICIT_TRANSACTION,
                            user,
                            CmEnvironment.MachineName);
                    });

                    return mergeResponse;
                }
                catch (Exception e)
                {
                    MergeToResponse result = new();
                    result.Status = MergeToResultStatus.Error;
                    result.Message = e.Message;
                    return result;
                }
            }

            /// <summary>
            /// Every merge starts with Recursive, StartingMerge and SolveConflictsInServer. The
            /// destination is the named branch's id together with its current head changeset; an
            /// unknown destination branch throws.
            /// </summary>
            internal static MergeSource BuildMergeSource(
                string organization,
                uint orgId,
                RepositoryInfo repInfo,
                long srcCsetId,
                string destinationBranch,
                MergeToOptions options,
                SEID user)
            {
                MergeSource mergeSource = new();
                mergeSource.repInfo = repInfo;
                mergeSource.srcCsetId = srcCsetId;

                BranchInfo dstBranch = GetBranchInfoFromName(
                    organization, orgId, repInfo.Id,
                    destinationBranch, user);

                mergeSource.dstBrId = dstBranch.Id;
                mergeSource.dstCsetId = dstBranch.Changeset;
                mergeSource.mergeOptions =
                    MergeOptions.Recursive |
                    MergeOptions.StartingMerge |
                    MergeOptions.SolveConflictsInServer;

                // SkipMergeRulesCheckCreatingShelve only takes effect together with CreateShelve:
                // both flags give the base options plus CreateShelve and SkipMergeRulesCheck,
                // while the skip flag alone adds nothing. EnsureNoDstChanges is mapped on its own.
                if (HasMergeToOption(options, MergeToOptions.CreateShelve))
                {
                    mergeSource.mergeOptions |= MergeOptions.CreateShelve;
                    if (HasMergeToOption(
                        options, MergeToOptions.SkipMergeRulesCheckCreatingShelve))
                    {
                        mergeSource.mergeOptions |= MergeOptions.SkipMergeRulesCheck;
                    }
                }
                if (HasMergeToOption(options, MergeToOptions.EnsureNoDstChanges))
                    mergeSource.mergeOptions |= MergeOptions.EnsureNoDstChanges;

                return mergeSource;
            }

            /// <summary>
            /// Shelve results are reported as negative numbers: created changeset 12 becomes -12
            /// when the merge produced a shelve, and xlink changesets are negated the same way.
            /// XlinkChangesets stays unset when the merge created none.
            /// </summary>
            static MergeToResponse GetResponseFromMergeToResult(
                MergeToResult mergeToResult, bool isShelved)
            {
                MergeToResponse response = new();
                response.Status = GetResponseStatusFromMergeResult(
                    mergeToResult.MergeResult);
                response.ChangesetNumber = (int)mergeToResult.CreatedChangesetId;

                if (isShelved)
                    response.ChangesetNumber = -response.ChangesetNumber;

                if (mergeToResult.CreatedChangetIdsForXlinks == null ||
                    mergeToResult.CreatedChangetIdsForXlinks.Count == 0)
                    return response;

                response.XlinkChangesets =
                    mergeToResult.CreatedChangetIdsForXlinks.Select(x =>
                    new MergeToXlinkChangeset
                    {
                        RepositoryName = x.RepositoryName,
                        ChangesetId = isShelved ? -x.ChangesetId : x.ChangesetId
                    }).ToList();

                return response;
            }

            static bool HasMergeToOption(MergeToOptions options, MergeToOptions option)
            {
                return (options & option) == option;
            }

            /// <summary>
            /// AncestorCalculated maps to OK only when ResultConflicts is non-null, and to
            /// MergeNotNeeded otherwise. NotConnected is reported as AncestorNotFound and
            /// MergeToResultMergeNeeded as MultipleHeads. Any other status throws, which DoMerge
            /// returns as an Error response.
            /// </summary>
            static MergeToResultStatus GetResponseStatusFromMergeResult(
                MergeResult mergeResult)
            {
                switch (mergeResult.ResultStatus)
                {
                    case MergeResultStatus.AncestorCalculated:
                        if (mergeResult.ResultConflicts != null)
                            return MergeToResultStatus.OK;

                        return MergeToResultStatus.MergeNotNeeded;
                    case MergeResultStatus.MergeNotNeeded:
                    case MergeResultStatus.MergeNotNeededAlreadyConnected:
                        return MergeToResultStatus.MergeNotNeeded;
                    case MergeResultStatus.AncestorNotFound:
                    case MergeResultStatus.NotConnected:
                        return MergeToResultStatus.AncestorNotFound;
                    case MergeResultStatus.MergeToResultMergeNeeded:
                        return MergeToResultStatus.MultipleHeads;
                    default:
                        throw new NotSupportedException(
                            "Unsupported merge status " + mergeResult.ResultStatus);
                }
            }
        }

        static class FindQuery
        {
            /// <summary>
            /// The value is passed to the constructor and also stored as the first operand's solved
            /// value. The field type tells the query engine how to read it.
            /// </summary>
            internal static Predicate BuildPredicate(
                string field,
                string op,
                object value,
                EnumQueryAttributeType type)
            {
                Predicate predicate = new Predicate(field, op, value, null);
                predicate.Object1.SolvedValue = value;
                predicate.FieldType = type;

                return predicate;
            }

            /// <summary>
            /// Both operands of the between predicate get their solved values, start first and end
            /// second.
            /// </summary>
            internal static Predicate BuildBetweenDatePredicate(
                string field, DateTime start, DateTime end)
            {
                Predicate datePredicate = new Predicate(
                    field, "between", start, end);
                datePredicate.Object1.SolvedValue = start;
                datePredicate.Object2.SolvedValue = end;
                datePredicate.FieldType = EnumQueryAttributeType.Date;

                return datePredicate;
            }

            /// <summary>
            /// ORs three like patterns, one per casing: prefix Fix gives Fix%, FIX% and fix%. A
            /// prefix that is already all lowercase yields the same pattern twice, which changes
            /// nothing in an OR. A null prefix throws at ToUpperInvariant.
            /// </summary>
            internal static Condition BuildBranchNamePrefixCondition(string branchPrefix)
            {
                Condition cond = new Condition();
                cond.Conditions.Add(BuildPredicate(
                    "name", "like", branchPrefix + "%",
                    EnumQueryAttributeType.BranchName));

                cond.Conditions.Add(BuildPredicate(
                    "name", "like", branchPrefix.ToUpperInvariant() + "%",
                    EnumQueryAttributeType.BranchName));

                cond.Conditions.Add(BuildPredicate(
                    "name", "like", branchPrefix.ToLowerInvariant() + "%",
                    EnumQueryAttributeType.BranchName));

                cond.Operators.Add("OR");
                cond.Operators.Add("OR");

                return cond;
            }

            /// <summary>
            /// ORs equality with the value as given, in upper case and in lower case. Resolved
            /// matches Resolved, RESOLVED or resolved, but not a mixed form such as rEsolved. A
            /// null value throws at ToUpperInvariant.
            /// </summary>
            internal static Condition BuildAttributeValueCondition(string attributeValue)
            {
                Condition cond = new Condition();
                cond.Conditions.Add(BuildPredicate(
                    "attrvalue", "=", attributeValue,
                    EnumQueryAttributeType.AttributeValueCommon));

                cond.Conditions.Add(BuildPredicate(
                    "attrvalue", "=", attributeValue.ToUpperInvariant(),
                    EnumQueryAttributeType.AttributeValueCommon));

                cond.Conditions.Add(BuildPredicate(
                    "attrvalue", "=", attributeValue.ToLowerInvariant(),
                    EnumQueryAttributeType.AttributeValueCommon));

                cond.Operators.Add("OR");
                cond.Operators.Add("OR");

                return cond;
            }

            internal static Condition BuildMissingAttributeValueCondition(
                long attributeId, string attributeValue)
            {
                Condition result = new Condition();

                // Matches objects that either lack the attribute or have it
                // set to a value other than the given one.
                Predicate notAttr = BuildPredicate(
                    "attribute", "=", attributeId,
                    EnumQueryAttributeType.AttributeTypeCommon);
                // The same attribute predicate appears twice: negated here, and plain in the inner
                // condition, where it is ANDed with the negated value condition. The two halves
                // are then ORed.
                notAttr.IsNegated = true;

                Condition valueCond = BuildAttributeValueCondition(attributeValue);
                valueCond.IsNegated = true;

                Condition inner = new Condition();
                inner.Conditions.Add(BuildPredicate(
                    "attribute", "=", attributeId,
                    EnumQueryAttributeType.AttributeTypeCommon));
                inner.Conditions.Add(valueCond);
                inner.Operators.Add("AND");

                result.Conditions.Add(notAttr);
                result.Conditions.Add(inner);
                result.Operators.Add("OR");

                return result;
            }

            /// <summary>
            /// A null query returns an empty array without calling the server. Otherwise the query
            /// runs in a read-only call, ListCast unwraps the untyped result, and Cast converts it
            /// lazily, so a wrong element type only throws when the sequence is enumerated.
            /// </summary>
            internal static IEnumerable<T> FindObjects<T>(
                string organization, uint orgId, RepId repId, Query query, SEID user)
            {
                if (query == null)
                    return new T[]{};

                object result = AuthenticatedCall.RunReadonlyCall(
                    organization, orgId, user, delegate()
                    {
                            return GetItemHandler().ExecuteSimpleQuery(
                                orgId,
                                repId,
                                query,
                                Constants.IMPLICIT_TRANSACTION,
                                user,
                                CmEnvironment.MachineName);
                    });

                System.Collections.IList list = ListCast<T>(query, result);

                return list.Cast<T>();
            }

            /// <summary>
            /// Marker and changeset queries come back wrapped in extended-info array objects whose
            /// Data holds the list. Branch, review, merge and other query types are cast straight
            /// to IList.
            /// </summary>
            static System.Collections.IList ListCast<T>(Query query, object result)
            {
                System.Collections.IList list;
                switch (query.ObjectType)
                {
                    case EnumQueryObjectType.Marker:
                        list = ((MarkerExtendedInfoArray)result).Data;
                        break;

                    case EnumQueryObjectType.Changeset:
                        list = ((ChangesetExtendedInfoArray)result).Data;
                        break;

                    default:
                        list = (System.Collections.IList)result;
                        break;
                }
                return list;
            }
        }

        /// <summary>
        /// Wraps every handler call in a logged method call that carries the caller's identity for
        /// the duration of the call.
        /// </summary>
        static class AuthenticatedCall
        {
            /// <summary>
            /// Adapts an Action to the writable path by returning a dummy true.
            /// </summary>
            internal static void RunAction(
                string organization, uint orgId, SEID user, Action call)
            {
                RunWritableCall(organization, orgId, user, delegate()
                {
                    call.Invoke();
                    return true;
                });
            }

            /// <summary>
            /// Read-only and writable calls differ only in which CallLog method starts the logged
            /// call.
            /// </summary>
            internal static T RunReadonlyCall<T>(
                string organization, uint orgId, SEID user, Func<T> call)
            {
                return Run(organization, orgId, user, call,
                    CallLog.StartDevOpsReadonlyMethod());
            }

            internal static T RunWritableCall<T>(
                string organization, uint orgId, SEID user, Func<T> call)
            {
                return Run(organization, orgId, user, call,
                    CallLog.StartDevOpsMethod());
            }

            /// <summary>
            /// Registers the logged call on the current thread and stamps it with the user and
            /// organization before invoking. In finally it always unregisters and ends the call,
            /// passing the elapsed milliseconds from Environment.TickCount, even when the call
            /// throws. The delegate runs synchronously on this thread while registered.
            /// </summary>
            static T Run<T>(
                string organization,
                uint orgId,
                SEID user,
                Func<T> call,
                PlasticMethodCall methodCall)
            {
                int startTickCount = Environment.TickCount;
                try
                {
                    CallLog.RegisterMethodCallOnCurrentThread(methodCall);
                    SetCallerInfoIntoMethodCall(organization, orgId, user, methodCall);
                    return call();
                }
                finally
                {
                    CallLog.UnregisterMethodCallFromCurrentThread();
                    CallLog.EndMethod(methodCall, 0, 0, 0, 0, 0,
                        Environment.TickCount - startTickCount, 0);
                }
            }

            /// <summary>
            /// A null methodCall is skipped. The organization is recorded only when its name is
            /// non-empty, so orgId on its own is never set.
            /// </summary>
            static void SetCallerInfoIntoMethodCall(
                string organization, uint orgId, SEID user, PlasticMethodCall methodCall)
            {
                if (methodCall == null)
                    return;

                methodCall.SetCurrentUserFromSeid(user);

                if (string.IsNullOrEmpty(organization))
                    return;

                methodCall.SetOrganization(organization, orgId);
            }
        }

        /// <summary>
        /// Taken at the start of every interface operation and released in its finally block.
        /// </summary>
        readonly DevOpsThrottle mDevOpsThrottle;
        readonly string mOrganization;
        readonly uint mOrgId;
        readonly SEID mUser;
        /// <summary>
        /// Used by Diff to log xlinks it cannot expand.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("devops");
    }
}
