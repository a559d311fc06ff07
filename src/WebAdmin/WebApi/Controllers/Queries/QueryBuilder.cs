/*
 * Turns web API list, search and lookup parameters into Codice Query objects for attributes,
 * branches, changesets, labels (markers), code reviews and their comments, and item history. Each
 * public builder starts from BuildQuery, sets paging and ordering where the endpoint supports it,
 * and assigns one composite condition. Each filter is built by a helper that returns null when its
 * input is absent, and BuildAndCondition/BuildOrCondition drop those nulls. So an unused filter
 * disappears instead of producing an empty clause, and a query with no active filters ends up with
 * null Conditions. The class has no state, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    /// <summary>
    /// Stateless helpers; each call returns a fresh Query or condition tree that the caller owns.
    /// </summary>
    public static class QueryBuilder
    {
        /// <summary>
        /// Date-only query on the object's Date attribute with no owner filter; null start or end
        /// leaves that bound open.
        /// </summary>
        public static Query BuildDateIntervalQuery(
            EnumQueryObjectType objectType,
            DateTime? start,
            DateTime? end)
        {
            return BuildDateIntervalQuerySelectingObject(
                objectType,
                start,
                end,
                EnumQueryAttributeType.Date,
                null);
        }

        /// <summary>
        /// targetObject picks the attribute that start and end are compared against, so the same
        /// interval can filter on a date other than Date. owners adds an OR of owner equalities,
        /// ANDed with the date range.
        /// </summary>
        public static Query BuildDateIntervalQuerySelectingObject(
            EnumQueryObjectType objectType,
            DateTime? start,
            DateTime? end,
            EnumQueryAttributeType targetObject,
            SEID[] owners)
        {
            // BuildQuery returns null for object types outside IsValidQueryObjectType, and that
            // null is passed back to the caller unchanged.
            Query query = BuildQuery(objectType);

            if (query == null)
            {
                return null;
            }

            // If there are no dates and no owners, both parts are null and BuildAndCondition
            // returns null, so Conditions stays null.
            query.Conditions = BuildAndCondition(
                BuildDateIntervalCondition(start, end, targetObject),
                BuildOwnersCondition(owners));

            return query;
        }

        /// <summary>
        /// Returns null when neither bound is given, so callers can pass it straight into
        /// BuildAndCondition. Bounds are inclusive (&gt;= and &lt;=).
        /// </summary>
        public static GenericCondition BuildDateIntervalCondition(
            DateTime? start,
            DateTime? end,
            EnumQueryAttributeType targetObject)
        {
            // BuildDatePredicate returns null for a missing date, which selects one of the three
            // cases below.
            Predicate startDatePredicate = BuildDatePredicate(targetObject, start, ">=");
            Predicate endDatePredicate = BuildDatePredicate(targetObject, end, "<=");

            // Both bounds: for example start 1 Jan and end 31 Jan give a Condition [date >= 1 Jan
            // AND date <= 31 Jan].
            if (startDatePredicate != null && endDatePredicate != null)
            {
                return BuildAndCondition(startDatePredicate, endDatePredicate);
            }

            // No bounds: null, so this condition is skipped when combined.
            if (startDatePredicate == null && endDatePredicate == null)
            {
                return null;
            }

            // One bound: a Condition holding one predicate and no operators, which is the same
            // shape BuildAndCondition gives for a single non-null input.
            Condition dateCondition = new Condition();

            if (startDatePredicate == null)
            {
                dateCondition.Conditions.Add(endDatePredicate);
                return dateCondition;
            }

            dateCondition.Conditions.Add(startDatePredicate);

            return dateCondition;
        }

        /// <summary>
        /// Paged attribute listing. The Date filters, owners and search text are ANDed, and each
        /// one is left out when empty. orderBy is checked after the Query is created, so an
        /// unsupported value throws ArgumentOutOfRangeException and no query is returned.
        /// </summary>
        public static Query BuildAttributesQuery(
            uint offset,
            uint limit,
            string search,
            DateTime? filterStartDate,
            DateTime? filterEndDate,
            SEID[] filterOwners,
            AttributeOrderByType orderBy,
            OrderByDirection orderByDirection)
        {
            Query query = BuildQuery(EnumQueryObjectType.AttributeEntity);

            EnumQueryAttributeType fieldType;

            // Only Name and Date map to sort fields; any other AttributeOrderByType value throws
            // here.
            switch (orderBy)
            {
                case AttributeOrderByType.Name:
                    fieldType = EnumQueryAttributeType.AttributeEntityName;
                    break;
                case AttributeOrderByType.Date:
                    fieldType = EnumQueryAttributeType.Date;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(orderBy), orderBy, null);
            }

            OrderType orderType = GetEnumQueryOrderType(orderByDirection);

            query.Offset = offset;
            query.Limit = limit;

            query.OrderByFieldType = fieldType;
            query.OrderByType = orderType;

            // For example, search "x" plus one owner gives Condition [owner = seid AND (comment
            // LIKE %x% OR name LIKE %x% OR owner LIKE %x%)].
            query.Conditions = BuildAndCondition(
                BuildDateIntervalCondition(
                    filterStartDate, filterEndDate, EnumQueryAttributeType.Date),
                BuildOwnersCondition(filterOwners),
                BuildAttributeSearchCondition(search));

            return query;
        }

        /// <summary>
        /// Paged branch listing. filterStartDate/EndDate act on the branch's own Date, and
        /// filterChangesetsStartDate/EndDate act on the BranchChangesets attribute. Both ranges can
        /// be active together.
        /// </summary>
        public static Query BuildBranchesQuery(
            uint offset,
            uint limit,
            string search,
            DateTime? filterStartDate,
            DateTime? filterEndDate,
            DateTime? filterChangesetsStartDate,
            DateTime? filterChangesetsEndDate,
            SEID[] filterOwners,
            bool hidden,
            BranchOrderByType orderBy,
            OrderByDirection orderByDirection)
        {
            Query query = BuildQuery(EnumQueryObjectType.Branch);

            EnumQueryAttributeType fieldType;

            // LastActivityDate sorts on BranchLastChangeset, not on a date attribute.
            switch (orderBy)
            {
                case BranchOrderByType.Name:
                    fieldType = EnumQueryAttributeType.BranchName;
                    break;
                case BranchOrderByType.CreationDate:
                    fieldType = EnumQueryAttributeType.Date;
                    break;
                case BranchOrderByType.LastActivityDate:
                    fieldType = EnumQueryAttributeType.BranchLastChangeset;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(orderBy), orderBy, null);
            }

            query.Offset = offset;
            query.Limit = limit;

            query.OrderByFieldType = fieldType;
            query.OrderByType = GetEnumQueryOrderType(orderByDirection);

            // Order of the ANDed parts: hidden flag, creation range, changeset range, owners,
            // search. Null parts are dropped without leaving gaps in the operator list.
            query.Conditions = BuildAndCondition(
                BuildHiddenBranchCondition(hidden),
                BuildDateIntervalCondition(
                    filterStartDate, filterEndDate, EnumQueryAttributeType.Date),
                BuildDateIntervalCondition(
                    filterChangesetsStartDate,
                    filterChangesetsEndDate,
                    EnumQueryAttributeType.BranchChangesets),
                BuildOwnersCondition(filterOwners),
                BuildBranchSearchCondition(search));

            return query;
        }

        /// <summary>
        /// hidden = false adds no restriction at all. hidden = true adds BranchHidden = "T" through
        /// the two-argument Predicate constructor, which builds the predicate without a name.
        /// </summary>
        static GenericCondition BuildHiddenBranchCondition(bool hidden)
        {
            if (!hidden)
            {
                return null;
            }

            Predicate predicate = new Predicate("=", "T")
            {
                FieldType = EnumQueryAttributeType.BranchHidden
            };

            return predicate;
        }

        /// <summary>
        /// Same pattern as BuildHiddenBranchCondition, but sets the ChangesetIgnoreHidden field.
        /// false returns null, so the caller's condition is unchanged.
        /// </summary>
        static GenericCondition BuildHiddenChangesetCondition(bool hidden)
        {
            if (!hidden)
            {
                return null;
            }

            Predicate predicate = new Predicate("=", "T")
            {
                FieldType = EnumQueryAttributeType.ChangesetIgnoreHidden
            };

            return predicate;
        }

        /// <summary>
        /// Changeset query for a date range, optionally limited to one branch. The branch predicate
        /// is added after the date condition is built.
        /// </summary>
        public static Query BuildChangesetsQuery(
            DateTime? start,
            DateTime? end,
            long? branchId)
        {
            Query query = BuildDateIntervalQuery(EnumQueryObjectType.Changeset, start, end);

            // Without a branch id the query is the plain date query, and Conditions may be null.
            if (branchId == null)
            {
                return query;
            }

            // No dates were given, so the branch predicate becomes the whole condition, unwrapped.
            if (query.Conditions == null)
            {
                query.Conditions = BuildBranchIdEqualsPredicate((long) branchId);
                return query;
            }

            // The predicates of the existing date condition are gathered through GetPredicates and
            // joined again with the branch predicate under one AND. This avoids nesting the date
            // Condition inside a new one.
            List<GenericCondition> predicates =
                query.Conditions.GetPredicates().Cast<GenericCondition>().ToList();

            predicates.Add(BuildBranchIdEqualsPredicate((long)branchId));

            query.Conditions = BuildAndCondition(predicates.ToArray());

            return query;
        }

        /// <summary>
        /// Paged changeset listing. filterBranchIds gives an OR of branch equalities, and the
        /// result is ANDed with hidden, date, owners and search filters.
        /// </summary>
        public static Query BuildChangesetsQuery(
            uint offset,
            uint limit,
            string search,
            DateTime? filterStartDate,
            DateTime? filterEndDate,
            long[] filterBranchIds,
            SEID[] filterOwners,
            bool hidden,
            ChangesetOrderByType orderBy,
            OrderByDirection orderByDirection)
        {
            Query query = BuildQuery(EnumQueryObjectType.Changeset);

            EnumQueryAttributeType fieldType;

            switch (orderBy)
            {
                case ChangesetOrderByType.Id:
                    fieldType = EnumQueryAttributeType.ChangesetId;
                    break;
                case ChangesetOrderByType.CreationDate:
                    fieldType = EnumQueryAttributeType.Date;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(orderBy), orderBy, null);
            }

            OrderType orderType = GetEnumQueryOrderType(orderByDirection);

            query.Offset = offset;
            query.Limit = limit;

            query.OrderByFieldType = fieldType;
            query.OrderByType = orderType;

            // Example: hidden = true and branch ids [3, 4] give [ignore-hidden AND (branch = 3 OR
            // branch = 4)], with later parts appended only when they are non-null.
            query.Conditions = BuildAndCondition(
                BuildHiddenChangesetCondition(hidden),
                BuildDateIntervalCondition(
                    filterStartDate, filterEndDate, EnumQueryAttributeType.Date),
                BuildBranchIdsEqualsCondition(filterBranchIds),
                BuildOwnersCondition(filterOwners),
                BuildChangesetSearchCondition(search));

            return query;
        }

        /// <summary>
        /// Review query for the dashboard filters. The date and filter combination rules are
        /// documented on BuildCodeReviewCondition.
        /// </summary>
        public static Query BuildCodeReviewQuery(
            DateTime? start,
            DateTime? end,
            CodeReviewFilter filter,
            SEID currentUserSeid)
        {
            Query query = BuildQuery(EnumQueryObjectType.Review);

            query.Conditions = BuildCodeReviewCondition(
                start, end, filter, currentUserSeid);

            return query;
        }

        /// <summary>
        /// Paged review listing. filterStatusIds and reviewIds are enumerated without a null check,
        /// so they must be non-null. An empty sequence gives a null part that is dropped.
        /// filterTargets limits results to reviews on the given (type, id) targets.
        /// </summary>
        public static Query BuildCodeReviewQuery(
            string search,
            uint offset,
            uint limit,
            CodeReviewOrderByType orderBy,
            OrderByDirection orderByDirection,
            SEID[] filterOwner,
            SEID[] filterReviewer,
            IEnumerable<int> filterStatusIds,
            IEnumerable<int> reviewIds,
            ValueTuple<ObjectType, long>[] filterTargets)
        {
            // orderBy is resolved before the query is created; an unsupported value throws and no
            // query is built.
            EnumQueryAttributeType fieldType;

            switch (orderBy)
            {
                case CodeReviewOrderByType.Id:
                    fieldType = EnumQueryAttributeType.Id;
                    break;
                case CodeReviewOrderByType.Created:
                    fieldType = EnumQueryAttributeType.Date;
                    break;
                case CodeReviewOrderByType.LastUpdated:
                    fieldType = EnumQueryAttributeType.ReviewModifiedDate;
                    break;
                case CodeReviewOrderByType.ReviewStatus:
                    fieldType = EnumQueryAttributeType.ReviewStatus;
                    break;
                case CodeReviewOrderByType.Title:
                    fieldType = EnumQueryAttributeType.ReviewTitle;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(orderBy), orderBy, null);
            }

            OrderType orderType = GetEnumQueryOrderType(orderByDirection);

            Query query = BuildQuery(EnumQueryObjectType.Review);

            query.Offset = offset;
            query.Limit = limit;

            query.OrderByFieldType = fieldType;
            query.OrderByType = orderType;

            // Statuses are ORed together, and so are ids, owners, reviewers and targets. The
            // groups are then ANDed, so a review must match one value from every non-empty group.
            query.Conditions = BuildAndCondition(
                BuildReviewStatusCondition(filterStatusIds),
                BuildReviewerStatusCondition(reviewIds),
                BuildOwnersCondition(filterOwner),
                BuildReviewReviewerCondition(filterReviewer),
                BuildReviewSearchCondition(search),
                BuildTargetsEqualsCondition(filterTargets));
            return query;
        }


        /// <summary>
        /// Paged label (marker) listing with an optional date range and search text. Unlike the
        /// other listings, it has no owner filter.
        /// </summary>
        public static Query BuildLabelQuery(
            string search,
            uint offset,
            uint limit,
            LabelOrderByType orderBy,
            OrderByDirection orderByDirection,
            DateTime? start,
            DateTime? end)
        {
            EnumQueryAttributeType fieldType;

            switch (orderBy)
            {
                case LabelOrderByType.Name:
                    fieldType = EnumQueryAttributeType.MarkerName;
                    break;
                case LabelOrderByType.Date:
                    fieldType = EnumQueryAttributeType.Date;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(orderBy), orderBy, null);
            }

            OrderType orderType = GetEnumQueryOrderType(orderByDirection);

            Query query = BuildQuery(EnumQueryObjectType.Marker);

            query.Offset = offset;
            query.Limit = limit;

            query.OrderByFieldType = fieldType;
            query.OrderByType = orderType;

            query.Conditions = BuildAndCondition(
                BuildDateIntervalCondition(start, end, EnumQueryAttributeType.Date),
                BuildLabelSearchCondition(search));

            return query;
        }

        /// <summary>
        /// Null or empty search returns null. Otherwise the text is matched as a substring with
        /// LIKE against owner, marker name and comment, and the three are ORed.
        /// </summary>
        static GenericCondition BuildLabelSearchCondition(string search)
        {
            if (string.IsNullOrEmpty(search))
            {
                return null;
            }

            // Wrapping in % makes LIKE match anywhere: "rel" becomes "%rel%". Any % or _ in the
            // user's text is passed through unchanged.
            string dataExpression = "%" + search + "%";

            Predicate commentPredicate = BuildPredicate("comment",
                "LIKE",
                EnumQueryAttributeType.Comment,
                dataExpression);

            Predicate namePredicate = BuildPredicate("markerName",
                "LIKE",
                EnumQueryAttributeType.MarkerName,
                dataExpression);

            Predicate ownerPredicate = BuildPredicate("owner",
                "LIKE",
                EnumQueryAttributeType.Owner,
                dataExpression);

            return BuildOrCondition(ownerPredicate, namePredicate, commentPredicate);
        }

        /// <summary>
        /// ORs one id equality per element: [7, 9] gives [id = 7 OR id = 9]. An empty sequence
        /// gives null.
        /// </summary>
        static GenericCondition BuildReviewerStatusCondition(
            IEnumerable<int> reviewIds)
        {
            GenericCondition[] predicates =
                reviewIds
                    .Select(reviewId =>
                        BuildPredicate("id",
                            "=",
                            EnumQueryAttributeType.Id,
                            reviewId))
                    .Cast<GenericCondition>().ToArray();

            return BuildOrCondition(predicates);
        }

        /// <summary>
        /// Single review by id; a bare predicate is used as the condition, with no Condition
        /// wrapper.
        /// </summary>
        public static Query BuildCodeReviewByIdQuery(int reviewId)
        {
            Query query = BuildQuery(EnumQueryObjectType.Review);

            query.Conditions = BuildPredicate("id", "=",
                EnumQueryAttributeType.Id, reviewId);

            return query;
        }

        /// <summary>
        /// All comments of one review, selected through the ChangeReviewComment object type by its
        /// CommentReviewId field.
        /// </summary>
        public static Query BuildCodeReviewCommentsQuery(long reviewId)
        {
            Query query = BuildQuery(EnumQueryObjectType.ChangeReviewComment);

            query.Conditions = BuildPredicate("review", "=",
                EnumQueryAttributeType.CommentReviewId, reviewId);

            return query;
        }

        /// <summary>
        /// One comment by id, queried as a ReviewComment. The info variant below uses
        /// ChangeReviewComment with the same id predicate.
        /// </summary>
        public static Query BuildCodeReviewCommentByIdQuery(long commentId)
        {
            Query query = BuildQuery(EnumQueryObjectType.ReviewComment);

            query.Conditions = BuildPredicate("id", "=",
                EnumQueryAttributeType.Id, commentId);

            return query;
        }

        /// <summary>
        /// Same id predicate as BuildCodeReviewCommentByIdQuery, but on the ChangeReviewComment
        /// object type.
        /// </summary>
        public static Query BuildCodeReviewCommentInfoByIdQuery(long commentId)
        {
            Query query = BuildQuery(EnumQueryObjectType.ChangeReviewComment);

            query.Conditions = BuildPredicate("id", "=",
                EnumQueryAttributeType.Id, commentId);

            return query;
        }

        /// <summary>
        /// With hidden = false the ignore-hidden part is dropped, so the result is a one-element
        /// Condition holding the changeset id equality.
        /// </summary>
        public static Query BuildChangesetIdQuery(long changesetId, bool hidden = false)
        {
            Query query = BuildQuery(EnumQueryObjectType.Changeset);

            query.Conditions = BuildAndCondition(
                BuildHiddenChangesetCondition(hidden),
                BuildPredicate("changesetid", "=",
                    EnumQueryAttributeType.ChangesetId, changesetId));

            return query;
        }

        /// <summary>
        /// Labels attached to any of the given changesets. Returns null, not a query, when the
        /// collection is null or empty. Ids [10, 11] give [MarkerChangeset = 10 OR MarkerChangeset
        /// = 11].
        /// </summary>
        public static Query BuildCLabelChangesetIdsQuery(IReadOnlyCollection<long> changesetIds)
        {
            if (changesetIds == null || !changesetIds.Any())
            {
                return null;
            }

            var predicates =
                changesetIds.Select(
                        changesetId =>
                            BuildPredicate("MarkerChangeset", "=",
                                EnumQueryAttributeType.MarkerChangeset, changesetId))
                    .Cast<GenericCondition>().ToArray();

            Query query = BuildQuery(EnumQueryObjectType.Marker);
            query.Conditions = BuildOrCondition(predicates);

            return query;
        }

        /// <summary>
        /// isDeleted picks the realization object type (RemovedRealization or MoveRealization).
        /// Both are filtered by the same RevisionItemId equality.
        /// </summary>
        public static Query BuildHistoryItemIdQuery(long itemId, bool isDeleted)
        {
            Query query = BuildQuery(isDeleted
                ? EnumQueryObjectType.RemovedRealization
                : EnumQueryObjectType.MoveRealization);

            query.Conditions = BuildPredicate("itemid", "=",
                EnumQueryAttributeType.RevisionItemId, itemId);
            return query;
        }

        /// <summary>
        /// Branches matching any of the given names exactly. The sequence must be non-null; if it
        /// is empty, Conditions ends up null.
        /// </summary>
        public static Query BuildBranchNamesQuery(IEnumerable<string> filterBranchNames)
        {
            Query query = BuildQuery(EnumQueryObjectType.Branch);

            var predicates =
                filterBranchNames.Select(name => BuildPredicate("name", "=",
                        EnumQueryAttributeType.BranchName, name))
                    .Cast<GenericCondition>().ToArray();

            query.Conditions = BuildOrCondition(predicates);
            return query;
        }

        /// <summary>
        /// Same shape as BuildBranchNamesQuery, but with Id equalities. The lambda parameter called
        /// name holds a branch id.
        /// </summary>
        public static Query BuildBranchIdsQuery(IEnumerable<long> filterBranchIds)
        {
            Query query = BuildQuery(EnumQueryObjectType.Branch);

            var predicates =
                filterBranchIds.Select(name => BuildPredicate("id", "=",
                        EnumQueryAttributeType.Id, name))
                    .Cast<GenericCondition>().ToArray();

            query.Conditions = BuildOrCondition(predicates);
            return query;
        }

        /// <summary>
        /// The only place a Query is created. Object types outside the accepted list return null
        /// instead of throwing.
        /// </summary>
        public static Query BuildQuery(EnumQueryObjectType objectType)
        {
            if (!IsValidQueryObjectType(objectType))
            {
                return null;
            }

            // ObjectName is the lowercased enum name; for example ChangeReviewComment becomes
            // "changereviewcomment".
            return new Query
            {
                ObjectType = objectType,
                ObjectName = objectType.ToString().ToLowerInvariant()
            };
        }

        /// <summary>
        /// Ten object types are accepted; every other EnumQueryObjectType value returns false.
        /// </summary>
        public static bool IsValidQueryObjectType(EnumQueryObjectType objectType)
        {
            switch (objectType)
            {
                case EnumQueryObjectType.AttributeEntity:
                case EnumQueryObjectType.Branch:
                case EnumQueryObjectType.Changeset:
                case EnumQueryObjectType.Marker:
                case EnumQueryObjectType.Review:
                case EnumQueryObjectType.ReviewComment:
                case EnumQueryObjectType.ChangeReviewComment:
                case EnumQueryObjectType.MoveRealization:
                case EnumQueryObjectType.RemovedRealization:
                case EnumQueryObjectType.Merge:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// op is the comparison operator written into the predicate. A null date gives a null
        /// predicate, which the condition builders drop.
        /// </summary>
        static Predicate BuildDatePredicate(
            EnumQueryAttributeType targetObject,
            DateTime? date,
            string op)
        {
            if (date == null)
            {
                return null;
            }

            return BuildPredicate("date", op, targetObject, date);
        }

        /// <summary>
        /// Equality on the name field chosen by GetNameFieldType for the given NameType.
        /// </summary>
        static Predicate BuildNameEqualsPredicate(string name, NameType nameType)
        {
            return BuildPredicate("name",
                "=",
                GetNameFieldType(nameType),
                name);
        }

        /// <summary>
        /// Matches changesets by the ChangesetBranch attribute. Used both for the single optional
        /// branch and for each entry in a branch id list.
        /// </summary>
        static Predicate BuildBranchIdEqualsPredicate(
            long branchId)
        {
            return BuildPredicate("branchid",
                "=",
                EnumQueryAttributeType.ChangesetBranch,
                branchId);
        }

        /// <summary>
        /// One target needs both parts: the target type AND the target id.
        /// </summary>
        static GenericCondition BuildTargetEqualsCondition(
            ValueTuple<ObjectType, long> target)
        {
            return BuildAndCondition(
                BuildPredicate("targettype", "=", EnumQueryAttributeType.ReviewTargetType, target.Item1),
                BuildPredicate("targetid", "=", EnumQueryAttributeType.ReviewTargetId, target.Item2));
        }

        /// <summary>
        /// Null or empty returns null. Otherwise it ORs one branch equality per id. The Predicate[]
        /// from the method-group Select is passed as the params GenericCondition[] through array
        /// covariance.
        /// </summary>
        static GenericCondition BuildBranchIdsEqualsCondition(
            IReadOnlyCollection<long> branchIds)
        {
            if (branchIds == null || branchIds.Count == 0)
            {
                return null;
            }

            return BuildOrCondition(
                branchIds.Select(BuildBranchIdEqualsPredicate).ToArray());
        }

        /// <summary>
        /// ORs the per-target AND pairs: two targets give [(type = t1 AND id = i1) OR (type = t2
        /// AND id = i2)].
        /// </summary>
        static GenericCondition BuildTargetsEqualsCondition(
            IReadOnlyCollection<ValueTuple<ObjectType, long>> targets)
        {
            if (targets == null || targets.Count == 0)
            {
                return null;
            }

            return BuildOrCondition(
                targets.Select(BuildTargetEqualsCondition).ToArray());
        }

        /// <summary>
        /// With filter All only the date range applies. Otherwise the filter is ANDed with the
        /// date range, or used alone when neither date is given.
        /// </summary>
        static GenericCondition BuildCodeReviewCondition(
            DateTime? start,
            DateTime? end,
            CodeReviewFilter filter,
            SEID currentUserSeid)
        {
            if (filter == CodeReviewFilter.All)
            {
                return BuildDateIntervalCondition(
                    start, end, EnumQueryAttributeType.Date);
            }

            // With no dates, the filter condition is returned as is instead of being wrapped in a
            // one-element AND. currentUserSeid is dereferenced on this path and the next, so it
            // must be non-null unless filter is All.
            if (start == null && end == null)
            {
                return BuildCodeReviewFilterPredicate(
                    filter, currentUserSeid.Data);
            }

            return BuildAndCondition(
                BuildDateIntervalCondition(
                    start, end, EnumQueryAttributeType.Date),
                BuildCodeReviewFilterPredicate(filter, currentUserSeid.Data));
        }

        /// <summary>
        /// Turns a non-All filter into a condition on the current user or on review status.
        /// </summary>
        static GenericCondition BuildCodeReviewFilterPredicate(
            CodeReviewFilter filter, string currentUserSeid)
        {
            switch (filter)
            {
                case CodeReviewFilter.AssignedToMe:
                    return BuildAssignedToMeCondition(currentUserSeid);
                case CodeReviewFilter.CreatedByMe:
                    return BuildCreatedByMeCondition(currentUserSeid);
                case CodeReviewFilter.AllPending:
                    return BuildPendingCondition();
                // Any other filter value falls back to the AssignedToMe condition.
                default:
                    return BuildAssignedToMeCondition(currentUserSeid);
            }
        }

        /// <summary>
        /// Reviews where the user is the assignee and the status is still pending (0). Both parts
        /// must hold.
        /// </summary>
        static GenericCondition BuildAssignedToMeCondition(string currentUserSeid)
        {
            Predicate predicate = new ("assignee", "=", currentUserSeid)
            {
                FieldType = EnumQueryAttributeType.ReviewAssignee
            };

            return BuildAndCondition(predicate, BuildPendingCondition());
        }

        /// <summary>
        /// Reviews the user owns, with no restriction on status.
        /// </summary>
        static GenericCondition BuildCreatedByMeCondition(string currentUserSeid)
        {
            Predicate predicate = new ("owner", "=", currentUserSeid)
            {
                FieldType = EnumQueryAttributeType.Owner
            };

            return predicate;
        }

        /// <summary>
        /// Pending means review status 0; it is used on its own (AllPending) and inside
        /// AssignedToMe.
        /// </summary>
        static GenericCondition BuildPendingCondition()
        {
            return BuildReviewStatusCondition(new[] { 0 });
        }

        /// <summary>
        /// One status equality per id, ORed. An empty sequence returns null, and a null sequence
        /// throws in Select.
        /// </summary>
        static GenericCondition BuildReviewStatusCondition(
            IEnumerable<int> statusIds)
        {
            GenericCondition[] predicates =
                statusIds.Select(statusId => BuildPredicate("status",
                    "=",
                    EnumQueryAttributeType.ReviewStatus,
                    statusId)).Cast<GenericCondition>().ToArray();

            return BuildOrCondition(predicates);
        }

        /// <summary>
        /// Null or empty returns null. Each owner is compared by its SEID Data string, and the
        /// owners are ORed together.
        /// </summary>
        static GenericCondition BuildOwnersCondition(
            IReadOnlyCollection<SEID> ownerSeids)
        {
            if (ownerSeids == null || ownerSeids.Count == 0)
            {
                return null;
            }

            GenericCondition[] predicates =
                ownerSeids.Select(ownerSeid => BuildPredicate("owner",
                    "=",
                    EnumQueryAttributeType.Owner,
                    ownerSeid.Data)).Cast<GenericCondition>().ToArray();

            return BuildOrCondition(predicates);
        }

        /// <summary>
        /// Matches reviewers through the ReviewAssignee field under the predicate name "reviewer",
        /// ORed across the given SEIDs. Null or empty returns null.
        /// </summary>
        public static GenericCondition BuildReviewReviewerCondition(
            IReadOnlyCollection<SEID> reviewersSeid)
        {
            if (reviewersSeid == null || reviewersSeid.Count == 0)
            {
                return null;
            }

            GenericCondition[] predicates =
                reviewersSeid.Select(ownerSeid => BuildPredicate("reviewer",
                    "=",
                    EnumQueryAttributeType.ReviewAssignee,
                    ownerSeid.Data)).Cast<GenericCondition>().ToArray();

            return BuildOrCondition(predicates);
        }

        /// <summary>
        /// Substring search over owner and title, ORed. Null or empty search returns null.
        /// </summary>
        static GenericCondition BuildReviewSearchCondition(string search)
        {
            if (string.IsNullOrEmpty(search))
            {
                return null;
            }

            string dataExpression = "%" + search + "%";

            Predicate ownerPredicate = BuildPredicate("owner",
                "LIKE",
                EnumQueryAttributeType.Owner,
                dataExpression);

            // The title uses the ILIKE operator, while owner uses LIKE.
            Predicate titlePredicate = BuildPredicate("title",
                "ILIKE",
                EnumQueryAttributeType.ReviewTitle,
                dataExpression);

            return BuildOrCondition(ownerPredicate, titlePredicate);
        }

        /// <summary>
        /// Always searches comment and GUID as substrings. Also matches the changeset id exactly
        /// when the text is a number, either bare or with a cs: prefix.
        /// </summary>
        static GenericCondition BuildChangesetSearchCondition(string search)
        {
            if (string.IsNullOrEmpty(search))
            {
                return null;
            }

            string dataExpression = "%" + search + "%";

            Predicate changesetIdPredicate = null;

            // "42" parses directly. "cs:42" fails first, then parses as 42 once cs: is removed.
            // Replace removes cs: wherever it appears, not only at the start.
            if (long.TryParse(search, out long changesetId) ||
                long.TryParse(search.Replace("cs:", ""), out changesetId))
            {
                changesetIdPredicate = BuildPredicate("changesetId",
                    "=",
                    EnumQueryAttributeType.ChangesetId,
                    changesetId);
            }

            Predicate commentPredicate = BuildPredicate("comment",
                "LIKE",
                EnumQueryAttributeType.Comment,
                dataExpression);

            Predicate changesetGuidPredicate = BuildPredicate("guid",
                "LIKE",
                EnumQueryAttributeType.Guid,
                dataExpression);

            // A null id predicate (non-numeric text) is dropped by BuildCondition, which leaves
            // comment OR guid.
            return BuildOrCondition(
                changesetIdPredicate,
                commentPredicate,
                changesetGuidPredicate);
        }

        /// <summary>
        /// Substring search over comment, branch name (ILIKE) and owner. A numeric or cs:-prefixed
        /// term also matches the branch's last changeset exactly.
        /// </summary>
        static GenericCondition BuildBranchSearchCondition(string search)
        {
            if (string.IsNullOrEmpty(search))
            {
                return null;
            }

            string dataExpression = "%" + search + "%";

            Predicate commentPredicate = BuildPredicate("comment",
                "LIKE",
                EnumQueryAttributeType.Comment,
                dataExpression);

            Predicate namePredicate = BuildPredicate("branchName",
                "ILIKE",
                EnumQueryAttributeType.BranchName,
                dataExpression);

            Predicate ownerPredicate = BuildPredicate("owner",
                "LIKE",
                EnumQueryAttributeType.Owner,
                dataExpression);

            Predicate changesetPredicate = null;

            // Same parsing as the changeset search: "cs:15" matches branches whose
            // BranchLastChangeset is 15.
            if (long.TryParse(search, out long changesetId) ||
                long.TryParse(search.Replace("cs:", ""), out changesetId))
            {
                changesetPredicate = BuildPredicate("changesetId",
                    "=",
                    EnumQueryAttributeType.BranchLastChangeset,
                    changesetId);
            }

            return BuildOrCondition(commentPredicate, namePredicate, ownerPredicate, changesetPredicate);
        }

        /// <summary>
        /// Substring search over comment, attribute name and owner, ORed. The search parameter
        /// itself is reassigned to the %-wrapped pattern.
        /// </summary>
        static GenericCondition BuildAttributeSearchCondition(string search)
        {
            if (string.IsNullOrEmpty(search))
            {
                return null;
            }

            search = "%" + search + "%";

            Predicate commentPredicate = BuildPredicate("comment",
                "LIKE",
                EnumQueryAttributeType.Comment,
                search);

            Predicate namePredicate = BuildPredicate("attributeEntityName",
                "LIKE",
                EnumQueryAttributeType.AttributeEntityName,
                search);

            Predicate ownerPredicate = BuildPredicate("owner",
                "LIKE",
                EnumQueryAttributeType.Owner,
                search);

            return BuildOrCondition(commentPredicate, namePredicate, ownerPredicate);
        }

        /// <summary>
        /// All named predicates pass through here. name is the predicate name, op the operator text
        /// and value the operand, and type is set as FieldType after construction.
        /// </summary>
        static Predicate BuildPredicate(string name, string op, EnumQueryAttributeType type, object value)
        {
            Predicate branchPredicate = new Predicate(name, op, value)
            {
                FieldType = type
            };
            return branchPredicate;
        }

        /// <summary>
        /// Null or empty parent names map to the integer -1; any other value returns the name
        /// unchanged.
        /// </summary>
        static object GetParentValue(string parentBranchName)
        {
            if (string.IsNullOrEmpty(parentBranchName))
            {
                return -1;
            }

            return parentBranchName;
        }

        /// <summary>
        /// BranchName and LabelName map to their own fields. Any other value, which is only
        /// possible through a cast, maps to UserName.
        /// </summary>
        static EnumQueryAttributeType GetNameFieldType(NameType nameType)
        {
            switch (nameType)
            {
                case NameType.BranchName:
                    return EnumQueryAttributeType.BranchName;
                case NameType.LabelName:
                    return EnumQueryAttributeType.MarkerName;
                default:
                    return EnumQueryAttributeType.UserName;
            }
        }

        /// <summary>
        /// Joins the given conditions with AND after dropping nulls; returns null when nothing is
        /// left.
        /// </summary>
        static GenericCondition BuildAndCondition(params GenericCondition[] conditions)
        {
            return BuildCondition(conditions, "AND");
        }

        static GenericCondition BuildOrCondition(params GenericCondition[] conditions)
        {
            return BuildCondition(conditions, "OR");
        }

        /// <summary>
        /// Builds one flat Condition: non-null children in argument order, plus one operator
        /// between each neighbouring pair. Example: (p1, null, p2) with "AND" gives Conditions [p1,
        /// p2] and Operators ["AND"].
        /// </summary>
        static Condition BuildCondition(
            IEnumerable<GenericCondition> conditions,
            string conditionOperator)
        {
            Condition resultCondition = new Condition();

            // Skipping nulls here is what lets every filter helper return null when it has no
            // input.
            foreach (GenericCondition condition in conditions)
            {
                if (condition == null)
                {
                    continue;
                }

                resultCondition.Conditions.Add(condition);
            }

            // Count - 1 operators, one per gap. With one child the loop does not run, and with
            // zero children Count - 1 is -1, so it also does not run.
            for (int i = 0; i < resultCondition.Conditions.Count - 1; i++)
            {
                resultCondition.Operators.Add(conditionOperator);
            }

            // All inputs were null or there were none, so no empty Condition is returned; callers
            // see null and leave Conditions unset.
            if (resultCondition.Conditions.Count == 0)
            {
                return null;
            }

            return resultCondition;
        }

        /// <summary>
        /// Maps the API direction to OrderType one-to-one; any undefined enum value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        static OrderType GetEnumQueryOrderType(OrderByDirection orderByDirection)
        {
            switch (orderByDirection)
            {
                case OrderByDirection.Asc:
                    return OrderType.Asc;
                case OrderByDirection.Desc:
                    return OrderType.Desc;
                case OrderByDirection.None:
                    return OrderType.None;
                default:
                    throw new ArgumentOutOfRangeException(nameof(orderByDirection), orderByDirection, null);
            }
        }

        /// <summary>
        /// Selects which name field BuildNameEqualsPredicate compares, through GetNameFieldType.
        /// </summary>
        enum NameType
        {
            BranchName,
            LabelName
        }
    }
}
