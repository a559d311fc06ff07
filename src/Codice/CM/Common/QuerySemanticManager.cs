/*
 * Analyses parsed find queries: it maps the object name of a Query to an object type, checks the
 * order-by field, gives each predicate's field a type from a per-object attribute table, and then
 * hands predicate values to AttributeChecker. DoSemanticAnalysis is the main entry point. Before
 * typing predicates, it rewrites comment "line" filters into 0-based "Location" filters and ANDs a
 * fixed merge-request filter onto queries that name mergerequest.
 * DoResolutionBasedInRepositoryInfo is a separate pass that passes predicate values to
 * AttributeChecker along with resolvers for specs, ids and organizations. SemanticInfo.Build
 * rebuilds the name, alias, attribute and sorting tables on every call to DoSemanticAnalysis or
 * GetObjectList, and GetObjectList prints those same tables as help text.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.Client.BaseCommands;

namespace Codice.CM.Common
{
    /// <summary>
    /// Stateless entry point; every public method builds whatever tables it needs locally, so calls
    /// share no data between them.
    /// </summary>
    public static class QuerySemanticManager
    {
        /// <summary>
        /// Mutates q in place: it sets ObjectType, OrderByFieldType and each predicate's FieldType,
        /// may replace q.Conditions, and finally checks every predicate value. It throws
        /// CmException for an unknown object name, an invalid order-by field, or a GUID list
        /// condition that is combined with other predicates.
        /// </summary>
        public static void DoSemanticAnalysis(
            Query q,
            string stringQuery,
            string customDateFormat,
            IUnityOrgResolver unityOrgResolver)
        {
            // Build creates fresh dictionaries on each call, so nothing here depends on state left
            // over from an earlier query.
            SemanticInfo semanticInfo = SemanticInfo.Build();

            // The object type must be resolved first, because both filter checks below and the
            // attribute lookup further down branch on q.ObjectType.
            q.ObjectType = GetObjectType(q.ObjectName,
                semanticInfo.ObjectNames, semanticInfo.ObjectAlias);
            // Runs before any conditions are touched, so an invalid order-by field fails even for
            // a query that has no where clause.
            q.OrderByFieldType = GetOrderByFieldType(
                q.ObjectType, q.ObjectName, q.OrderByFieldName,
                semanticInfo.SortingFields);

            // Injection has to happen before the null check on Conditions below: a bare "find
            // mergerequests" query has no conditions of its own and gets the injected filter as
            // its whole condition tree, whose three predicates are then typed and checked like
            // user ones.
            if (FindMergeRequestFilter.IsFindMergeRequestQuery(q))
            {
                FindMergeRequestFilter.InjectMergeRequestFilter(q);
            }

            // Must run before field types are assigned, because "line" is not a registered
            // attribute of either comment type, while the "Location" name it is rewritten to is
            // registered for both.
            if (FindCommentFilter.IsFindCommentFilter(q))
            {
                FindCommentFilter.TranslateLineToLocationFilterIfNeeded(q,
                    stringQuery);
            }

            // With no where clause and no injected filter there is nothing left to type or check.
            if (q.Conditions == null)
                return;

            // Every object type that GetObjectType can return has an entry in Objects, because
            // each block in Build adds to Objects alongside its names, so this indexer finds a key
            // for any type that got this far.
            ObjectTypeAttributes attributes = semanticInfo.Objects[q.ObjectType];

            // The same array is walked twice: once here to set field types and once in
            // ResolvePredicates, which fetches it again and relies on FieldType already being set.
            Predicate[] predicates = q.Conditions.GetPredicates();
            foreach (Predicate p in predicates)
            {
                // The lookup uses the predicate's field name as written in the query, after any
                // "line" to "Location" rename done above.
                p.FieldType = attributes.GetAttributeType(p.FieldName);

                // IsGuidListPredicate reads the FieldType that was just assigned, so this check
                // must stay after the assignment. A GUID list condition is accepted only as the
                // sole predicate; with two or more predicates in the array, the first GUID list
                // found throws.
                if (IsGuidListPredicate(p)
                    && predicates.Length > 1)
                    throw new CmException(
                        "FIND_LIST_GUID_CONDITION_IS_NOT_ALONE");
            }

            // Value checking runs only after every predicate has a field type and the GUID list
            // rule has passed for all of them.
            ResolvePredicates(q, stringQuery, customDateFormat, unityOrgResolver);
        }

        /// <summary>
        /// Second pass that needs repository context. For each predicate it hands Object1, and also
        /// Object2 for between predicates, to AttributeChecker.ResolveAtributteForRepository
        /// together with the spec generator, spec resolver, seid resolver and organization
        /// resolver. It does not set the object type or field types itself.
        /// </summary>
        public static void DoResolutionBasedInRepositoryInfo(
            Query q,
            string stringQuery,
            AttributeChecker.ISpecGenerator specGen,
            AttributeChecker.IObjectSpecResolver specResolver,
            AttributeChecker.ISeidResolver seidResolver,
            IUnityOrgResolver unityOrgResolver)
        {
            // A query without conditions has no values to resolve, so all resolvers go unused.
            if (q.Conditions == null)
                return;

            Predicate[] predicates = q.Conditions.GetPredicates();
            foreach (Predicate p in predicates)
            {
                // The predicate is passed together with the value, so the checker can see the
                // field and operator the value belongs to.
                AttributeChecker.ResolveAtributteForRepository(
                    p, p.Object1, stringQuery,
                    specGen, specResolver, seidResolver,
                    unityOrgResolver);

                // Only between predicates carry a second bound in Object2; other predicates get
                // just one resolution call.
                if (p.isBetween())
                {
                    AttributeChecker.ResolveAtributteForRepository(
                        p, p.Object2, stringQuery,
                        specGen, specResolver, seidResolver,
                        unityOrgResolver);
                }
            }
        }

        /// <summary>
        /// Builds a help listing with one block per canonical object name, not per alias. Review is
        /// registered under both "review" and "mergerequest", so its attribute list appears twice,
        /// once under each heading.
        /// </summary>
        public static string GetObjectList()
        {
            // A separate table instance from the one DoSemanticAnalysis uses, so the listing
            // always matches the names the analyser accepts.
            SemanticInfo semanticInfo = SemanticInfo.Build();

            StringBuilder sb = new StringBuilder();

            // Only ObjectNames keys are listed; the ObjectAlias entries such as "revs" or "crc"
            // are accepted by GetObjectType but never shown here.
            List<string> objects = new List<string>(
                semanticInfo.ObjectNames.Keys);
            // Sorted with the default string comparer, so for example "attribute" is listed before
            // "attributetype" and "branch".
            objects.Sort();
            foreach (string name in objects)
            {
                // Two-step lookup: the canonical name gives the object type, and the type gives
                // its attribute table.
                ObjectTypeAttributes attributes =
                    semanticInfo.Objects[
                        semanticInfo.ObjectNames[name]];

                // Each block is the upper-cased name, then one tab-indented line per attribute,
                // then a blank line. For example, the "user" entry prints a USER heading followed
                // by that type's attributes.
                sb.AppendFormat("{0}\n", name.ToUpperInvariant());
                IList<string> attrList = attributes.GetAttributeList();
                foreach (string attribute in attrList)
                    sb.AppendFormat("\t{0}\n", attribute);
                sb.Append("\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Second loop of DoSemanticAnalysis; it relies on FieldType having been set on every
        /// predicate before it is called.
        /// </summary>
        static void ResolvePredicates(Query q,
            string stringQuery,
            string customDateFormat,
            IUnityOrgResolver unityOrgResolver)
        {
            // Guards on its own, so the method does not depend on its caller having already
            // checked for a missing where clause.
            if (q.Conditions == null)
                return;

            Predicate[] predicates = q.Conditions.GetPredicates();
            foreach (Predicate p in predicates)
            {
                // The original query text and the custom date format are passed through, so the
                // checker can report errors against the query and parse dates in a caller-chosen
                // format.
                AttributeChecker.CheckAttribute(p, p.Object1, stringQuery,
                    customDateFormat, unityOrgResolver);

                // A between predicate has two bounds, and both go through the same check.
                if (p.isBetween())
                {
                    AttributeChecker.CheckAttribute(p, p.Object2, stringQuery,
                        customDateFormat, unityOrgResolver);
                }
            }
        }

        /// <summary>
        /// Canonical names take priority over aliases. Both dictionaries ignore case, so "Branch",
        /// "BRANCHES" and "branches" all resolve to the Branch type.
        /// </summary>
        static EnumQueryObjectType GetObjectType(string objName,
            Dictionary<string, EnumQueryObjectType> objectNames,
            Dictionary<string, EnumQueryObjectType> objectAlias)
        {
            // ContainsKey followed by the indexer does two lookups per hit; the result is the same
            // as a single TryGetValue.
            if (objectNames.ContainsKey(objName))
                return objectNames[objName];
            if (objectAlias.ContainsKey(objName))
                return objectAlias[objName];

            // An unknown name such as "branchs" matches neither dictionary and ends here, with the
            // name given in the error.
            throw new CmException("FIND_TYPE_NOT_EXISTS", objName);
        }

        /// <summary>
        /// Maps the order-by field name to an attribute type and accepts it only if that type is in
        /// the object's sorting list. Object types that have no entry in SortingFields, such as
        /// Revision or User, reject every non-empty order-by field.
        /// </summary>
        static EnumQueryAttributeType GetOrderByFieldType(
            EnumQueryObjectType objectType, string objectName,
            string fieldName,
            Dictionary<EnumQueryObjectType, List<EnumQueryAttributeType>> sorting)
        {
            // With no order-by field the result is Id, and the sorting table is not consulted at
            // all, so this default is allowed for every object type.
            if (string.IsNullOrEmpty(fieldName))
                return EnumQueryAttributeType.Id;

            // Guid is the fallback for names not matched below. No sorting list contains Guid, so
            // an unrecognised name such as "name" always ends in FIND_ORDERBY_NOT_VALID.
            EnumQueryAttributeType orderByFieldType = EnumQueryAttributeType.Guid;

            // Each comparison ignores case, so "ID", "Id" and "id" all match. The checks are
            // independent ifs, and at most one of them can match a given name.
            if (string.Compare(fieldName, "id", true) == 0)
                orderByFieldType = EnumQueryAttributeType.Id;
            if (string.Compare(fieldName, "date", true) == 0)
                orderByFieldType = EnumQueryAttributeType.Date;
            if (string.Compare(fieldName, "changesetid", true) == 0)
                orderByFieldType = EnumQueryAttributeType.ChangesetId;
            if (string.Compare(fieldName, "branchname", true) == 0)
                orderByFieldType = EnumQueryAttributeType.BranchName;
            // Two spellings share one type, so "order by status" and "order by codereviewstatus"
            // on reviews sort the same way.
            if (string.Compare(fieldName, "status", true) == 0
                || string.Compare(fieldName, "codereviewstatus", true) == 0)
                orderByFieldType = EnumQueryAttributeType.ReviewStatus;
            if (string.Compare(fieldName, "mergerequeststatus", true) == 0)
                orderByFieldType = EnumQueryAttributeType.ReviewMergeRequestStatus;
            // The same name maps to two different types depending on the object. "modifieddate" on
            // ChangeReviewComment gives CommentModifiedDate, while on Review it gives
            // ReviewModifiedDate; each is in its own object's sorting list.
            if (string.Compare(fieldName, "modifieddate", true) == 0)
                orderByFieldType = objectType == EnumQueryObjectType.ChangeReviewComment
                    ? EnumQueryAttributeType.CommentModifiedDate
                    : EnumQueryAttributeType.ReviewModifiedDate;
            if (string.Compare(fieldName, "labelname", true) == 0)
                orderByFieldType = EnumQueryAttributeType.MarkerName;

            List<EnumQueryAttributeType> attrs;
            // Trace for branches: "branchname" maps to BranchName, which is in the Branch list of
            // Id, Date and BranchName, so it is returned. "labelname" on branches maps to
            // MarkerName, which is not in that list, so it falls through to the throw.
            if (sorting.TryGetValue(objectType, out attrs)
                && attrs.Contains(orderByFieldType))
                return orderByFieldType;

            // Reports both the object name as the user typed it and the field name.
            throw new CmException("FIND_ORDERBY_NOT_VALID",
                objectName, fieldName);
        }

        /// <summary>
        /// Holds the query language's vocabulary: which object names exist, which attribute names
        /// each object accepts, and which attribute types each object may be sorted by. It is
        /// filled once per Build call and only read afterwards.
        /// </summary>
        class SemanticInfo
        {
            /// <summary>
            /// Attribute table per object type; DoSemanticAnalysis and GetObjectList index it by
            /// the type found through ObjectNames or ObjectAlias.
            /// </summary>
            internal readonly Dictionary<EnumQueryObjectType, ObjectTypeAttributes> Objects =
                new Dictionary<EnumQueryObjectType, ObjectTypeAttributes>();
            /// <summary>
            /// Canonical names, matched case-insensitively. These are the only names listed by
            /// GetObjectList, and GetObjectType checks them before aliases.
            /// </summary>
            internal readonly Dictionary<string, EnumQueryObjectType> ObjectNames =
                new Dictionary<string, EnumQueryObjectType>(
                    StringComparer.InvariantCultureIgnoreCase);
            /// <summary>
            /// Extra accepted spellings, also case-insensitive. This is a separate dictionary from
            /// ObjectNames, so a word present in both would resolve through ObjectNames first.
            /// </summary>
            internal readonly Dictionary<string, EnumQueryObjectType> ObjectAlias =
                new Dictionary<string, EnumQueryObjectType>(
                    StringComparer.InvariantCultureIgnoreCase);

            /// <summary>
            /// Allowed order-by attribute types per object. An object type that is absent here
            /// cannot be sorted by any explicit field.
            /// </summary>
            internal readonly Dictionary<EnumQueryObjectType, List<EnumQueryAttributeType>> SortingFields =
                new Dictionary<EnumQueryObjectType, List<EnumQueryAttributeType>>();

            /// <summary>
            /// Private so that instances come only from Build and are never left half-filled.
            /// </summary>
            private SemanticInfo() { }

            /// <summary>
            /// Builds every table from scratch. Dictionary.Add throws on a duplicate key, so
            /// registering the same object type twice, or reusing an existing canonical name or
            /// alias, makes every call to Build fail at once.
            /// </summary>
            internal static SemanticInfo Build()
            {
                // A new instance per call, so callers never share or mutate a cached table.
                SemanticInfo result = new SemanticInfo();

                //Revision
                ObjectTypeAttributes revisionAttributes = new ObjectTypeAttributes();
                // Attribute names are the words accepted in where clauses; the second argument
                // decides how GetAttributeType types the field for later checks. Several objects
                // reuse types such as Id, Date and Owner, so those fields are handled alike across
                // objects.
                revisionAttributes.AddAttribute("ID", EnumQueryAttributeType.Id);
                revisionAttributes.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                revisionAttributes.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                revisionAttributes.AddAttribute("Type", EnumQueryAttributeType.RevisionType);
                revisionAttributes.AddAttribute("Date", EnumQueryAttributeType.Date);
                revisionAttributes.AddAttribute("Size", EnumQueryAttributeType.RevisionSize);
                revisionAttributes.AddAttribute("Changeset",
                    EnumQueryAttributeType.RevisionChangeset);
                revisionAttributes.AddAttribute("Branch",
                    EnumQueryAttributeType.RevisionBranch);
                revisionAttributes.AddAttribute("Item",
                    EnumQueryAttributeType.RevisionItem);
                revisionAttributes.AddAttribute("ItemId",
                    EnumQueryAttributeType.RevisionItemId);
                revisionAttributes.AddAttribute("Parent",
                    EnumQueryAttributeType.RevisionParent);
                revisionAttributes.AddAttribute("Owner",
                    EnumQueryAttributeType.Owner);
                revisionAttributes.AddAttribute("ReturnParent",
                    EnumQueryAttributeType.RevisionReturnParent);
                revisionAttributes.AddAttribute("Attribute",
                    EnumQueryAttributeType.AttributeTypeCommon);
                revisionAttributes.AddAttribute("AttrValue",
                    EnumQueryAttributeType.AttributeValueCommon);

                revisionAttributes.AddAttribute("ReplSrcServer",
                    EnumQueryAttributeType.ObjReplicationSourceServer);
                revisionAttributes.AddAttribute("ReplSrcRepository",
                    EnumQueryAttributeType.ObjReplicationSourceRepository);
                revisionAttributes.AddAttribute("ReplSrcId",
                    EnumQueryAttributeType.ObjReplicationSourceId);
                revisionAttributes.AddAttribute("ReplLogId",
                    EnumQueryAttributeType.ObjReplicationLogId);
                revisionAttributes.AddAttribute("ReplSrcDate",
                    EnumQueryAttributeType.ObjReplicationSourceDate);
                revisionAttributes.AddAttribute("WorkspaceCheckoutId",
                    EnumQueryAttributeType.RevisionWokspaceCheckoutId);
                revisionAttributes.AddAttribute("Archived",
                    EnumQueryAttributeType.RevisionArchived);
                revisionAttributes.AddAttribute("Shelve",
                    EnumQueryAttributeType.RevisionShelve);

                // Revision is registered with its attributes but no SortingFields entry, so
                // revision queries can only use the default Id ordering.
                result.Objects.Add(EnumQueryObjectType.Revision,
                    revisionAttributes);
                // Object names are stored in lower case, but the dictionary comparer makes the
                // case used in queries irrelevant.
                result.ObjectNames.Add("revision",
                    EnumQueryObjectType.Revision);
                result.ObjectAlias.Add("revs",
                    EnumQueryObjectType.Revision);
                result.ObjectAlias.Add("revisions",
                    EnumQueryObjectType.Revision);
                //End of Revision

                //Marker
                ObjectTypeAttributes markerAttributes = new ObjectTypeAttributes();
                markerAttributes.AddAttribute("ID", EnumQueryAttributeType.Id);
                markerAttributes.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                markerAttributes.AddAttribute("Branch",
                    EnumQueryAttributeType.MarkerBranch);
                // "Branch" and "Branchid" share one attribute type here, so both words reach the
                // same typing path.
                markerAttributes.AddAttribute("Branchid",
                    EnumQueryAttributeType.MarkerBranch);
                markerAttributes.AddAttribute("Comment",
                    EnumQueryAttributeType.Comment);
                markerAttributes.AddAttribute("Date",
                    EnumQueryAttributeType.Date);
                markerAttributes.AddAttribute("Owner",
                    EnumQueryAttributeType.Owner);
                markerAttributes.AddAttribute("Name",
                    EnumQueryAttributeType.MarkerName);
                markerAttributes.AddAttribute("Changeset",
                    EnumQueryAttributeType.MarkerChangeset);
                markerAttributes.AddAttribute("Attribute",
                    EnumQueryAttributeType.AttributeTypeCommon);
                markerAttributes.AddAttribute("AttrValue",
                    EnumQueryAttributeType.AttributeValueCommon);

                markerAttributes.AddAttribute("ReplSrcServer",
                    EnumQueryAttributeType.ObjReplicationSourceServer);
                markerAttributes.AddAttribute("ReplSrcRepository",
                    EnumQueryAttributeType.ObjReplicationSourceRepository);
                markerAttributes.AddAttribute("ReplSrcId",
                    EnumQueryAttributeType.ObjReplicationSourceId);
                markerAttributes.AddAttribute("ReplLogId",
                    EnumQueryAttributeType.ObjReplicationLogId);
                markerAttributes.AddAttribute("ReplSrcDate",
                    EnumQueryAttributeType.ObjReplicationSourceDate);

                result.Objects.Add(EnumQueryObjectType.Marker,
                    markerAttributes);
                result.ObjectNames.Add("marker",
                    EnumQueryObjectType.Marker);
                result.ObjectAlias.Add("markers",
                    EnumQueryObjectType.Marker);
                result.ObjectAlias.Add("label",
                    EnumQueryObjectType.Marker);
                result.ObjectAlias.Add("labels",
                    EnumQueryObjectType.Marker);

                // The Marker sorting list matches the "date" and "labelname" mappings in
                // GetOrderByFieldType.
                List<EnumQueryAttributeType> markerOrderList =
                    new List<EnumQueryAttributeType>();
                markerOrderList.Add(EnumQueryAttributeType.Date);
                markerOrderList.Add(EnumQueryAttributeType.MarkerName);

                // Sorting lists are keyed by object type, not by name, so every alias of an object
                // gets the same sortable fields.
                result.SortingFields.Add(EnumQueryObjectType.Marker, markerOrderList);
                //End of Marker

                //Branch
                ObjectTypeAttributes branchAttributes = new ObjectTypeAttributes();
                branchAttributes.AddAttribute("ID", EnumQueryAttributeType.Id);
                branchAttributes.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                branchAttributes.AddAttribute("Comment",
                    EnumQueryAttributeType.Comment);
                branchAttributes.AddAttribute("Date",
                    EnumQueryAttributeType.Date);
                branchAttributes.AddAttribute("Owner",
                    EnumQueryAttributeType.Owner);
                branchAttributes.AddAttribute("Hidden",
                    EnumQueryAttributeType.BranchHidden);
                branchAttributes.AddAttribute("Name",
                    EnumQueryAttributeType.BranchName);
                branchAttributes.AddAttribute("Parent",
                    EnumQueryAttributeType.BranchParent);
                branchAttributes.AddAttribute("Attribute",
                    EnumQueryAttributeType.AttributeTypeCommon);
                branchAttributes.AddAttribute("AttrValue",
                    EnumQueryAttributeType.AttributeValueCommon);

                branchAttributes.AddAttribute("ReplSrcServer",
                    EnumQueryAttributeType.ObjReplicationSourceServer);
                branchAttributes.AddAttribute("ReplSrcRepository",
                    EnumQueryAttributeType.ObjReplicationSourceRepository);
                branchAttributes.AddAttribute("ReplSrcId",
                    EnumQueryAttributeType.ObjReplicationSourceId);
                branchAttributes.AddAttribute("ReplLogId",
                    EnumQueryAttributeType.ObjReplicationLogId);
                branchAttributes.AddAttribute("ReplSrcDate",
                    EnumQueryAttributeType.ObjReplicationSourceDate);
                branchAttributes.AddAttribute("Item",
                    EnumQueryAttributeType.BranchItem);
                branchAttributes.AddAttribute("Changesets",
                    EnumQueryAttributeType.BranchChangesets);

                result.Objects.Add(EnumQueryObjectType.Branch,
                    branchAttributes);
                result.ObjectNames.Add("branch",
                    EnumQueryObjectType.Branch);
                result.ObjectAlias.Add("branches",
                    EnumQueryObjectType.Branch);

                // The Branch sorting list lines up with the "id", "date" and "branchname" mappings
                // in GetOrderByFieldType.
                List<EnumQueryAttributeType> branchOrderList =
                    new List<EnumQueryAttributeType>();
                branchOrderList.Add(EnumQueryAttributeType.Id);
                branchOrderList.Add(EnumQueryAttributeType.Date);
                branchOrderList.Add(EnumQueryAttributeType.BranchName);

                result.SortingFields.Add(EnumQueryObjectType.Branch, branchOrderList);
                //End of Branch

                // AttributeEntity
                ObjectTypeAttributes attributeEntityAttributes = new ObjectTypeAttributes();
                attributeEntityAttributes.AddAttribute("ID", EnumQueryAttributeType.Id);
                attributeEntityAttributes.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                attributeEntityAttributes.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                attributeEntityAttributes.AddAttribute("Date", EnumQueryAttributeType.Date);
                attributeEntityAttributes.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                attributeEntityAttributes.AddAttribute("Name", EnumQueryAttributeType.AttributeEntityName);
                attributeEntityAttributes.AddAttribute("Source", EnumQueryAttributeType.AttributeEntitySource);
                attributeEntityAttributes.AddAttribute("Value", EnumQueryAttributeType.AttributeEntityValue);
                attributeEntityAttributes.AddAttribute("ReplSrcServer",
                    EnumQueryAttributeType.ObjReplicationSourceServer);
                attributeEntityAttributes.AddAttribute("ReplSrcRepository",
                    EnumQueryAttributeType.ObjReplicationSourceRepository);
                attributeEntityAttributes.AddAttribute("ReplSrcId",
                    EnumQueryAttributeType.ObjReplicationSourceId);
                attributeEntityAttributes.AddAttribute("ReplLogId",
                    EnumQueryAttributeType.ObjReplicationLogId);
                attributeEntityAttributes.AddAttribute("ReplSrcDate",
                    EnumQueryAttributeType.ObjReplicationSourceDate);

                // AttributeEntity is one of several types registered under a canonical name plus
                // three aliases; it has no sorting list.
                result.Objects.Add(EnumQueryObjectType.AttributeEntity, attributeEntityAttributes);
                result.ObjectNames.Add("attributetype", EnumQueryObjectType.AttributeEntity);
                result.ObjectAlias.Add("attributetypes", EnumQueryObjectType.AttributeEntity);
                result.ObjectAlias.Add("attributeentity", EnumQueryObjectType.AttributeEntity);
                result.ObjectAlias.Add("attributeentities", EnumQueryObjectType.AttributeEntity);
                // AttributeEntity

                // LinkEntity
                ObjectTypeAttributes linkEntityAttributes = new ObjectTypeAttributes();
                linkEntityAttributes.AddAttribute("ID", EnumQueryAttributeType.Id);
                linkEntityAttributes.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                linkEntityAttributes.AddAttribute("Comment", EnumQueryAttributeType.Comment);
                linkEntityAttributes.AddAttribute("Date", EnumQueryAttributeType.Date);
                linkEntityAttributes.AddAttribute("Owner", EnumQueryAttributeType.Owner);
                linkEntityAttributes.AddAttribute("Name", EnumQueryAttributeType.LinkEntityName);
                linkEntityAttributes.AddAttribute("Source", EnumQueryAttributeType.LinkEntitySource);
                linkEntityAttributes.AddAttribute("Destination", EnumQueryAttributeType.LinkEntityDestination);

                // LinkEntity gets no replication attributes, unlike AttributeEntity, so queries on
                // it cannot filter by ReplSrc fields.
                result.Objects.Add(EnumQueryObjectType.LinkEntity, linkEntityAttributes);
                result.ObjectNames.Add("linktype", EnumQueryObjectType.LinkEntity);
                result.ObjectAlias.Add("linktypes", EnumQueryObjectType.LinkEntity);
                result.ObjectAlias.Add("linkentity", EnumQueryObjectType.LinkEntity);
                result.ObjectAlias.Add("linkentities", EnumQueryObjectType.LinkEntity);
                // LinkEntity

                //Changeset
                ObjectTypeAttributes changesetAttributes = new ObjectTypeAttributes();
                changesetAttributes.AddAttribute("ID", EnumQueryAttributeType.Id);
                changesetAttributes.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                changesetAttributes.AddAttribute("ChangesetId",
                    EnumQueryAttributeType.ChangesetId);
                changesetAttributes.AddAttribute("Branch",
                    EnumQueryAttributeType.ChangesetBranch);
                changesetAttributes.AddAttribute("Comment",
                    EnumQueryAttributeType.Comment);
                changesetAttributes.AddAttribute("Date",
                    EnumQueryAttributeType.Date);
                changesetAttributes.AddAttribute("Owner",
                    EnumQueryAttributeType.Owner);
                changesetAttributes.AddAttribute("IgnoreHidden",
                    EnumQueryAttributeType.ChangesetIgnoreHidden);
                changesetAttributes.AddAttribute("Attribute",
                    EnumQueryAttributeType.AttributeTypeCommon);
                changesetAttributes.AddAttribute("AttrValue",
                    EnumQueryAttributeType.AttributeValueCommon);

                changesetAttributes.AddAttribute("ReplSrcServer",
                    EnumQueryAttributeType.ObjReplicationSourceServer);
                changesetAttributes.AddAttribute("ReplSrcRepository",
                    EnumQueryAttributeType.ObjReplicationSourceRepository);
                changesetAttributes.AddAttribute("ReplSrcId",
                    EnumQueryAttributeType.ObjReplicationSourceId);
                changesetAttributes.AddAttribute("ReplLogId",
                    EnumQueryAttributeType.ObjReplicationLogId);
                changesetAttributes.AddAttribute("ReplSrcDate",
                    EnumQueryAttributeType.ObjReplicationSourceDate);

                changesetAttributes.AddAttribute("OnlyWithRevisions",
                    EnumQueryAttributeType.ChangesetOnlyWithRevisions);
                changesetAttributes.AddAttribute("Parent",
                    EnumQueryAttributeType.ChangesetParent);
                changesetAttributes.AddAttribute("ReturnParent",
                    EnumQueryAttributeType.ChangesetReturnParent);

                result.Objects.Add(EnumQueryObjectType.Changeset,
                    changesetAttributes);
                result.ObjectNames.Add("changeset",
                    EnumQueryObjectType.Changeset);
                result.ObjectAlias.Add("changesets",
                    EnumQueryObjectType.Changeset);

                // The Changeset sorting list accepts "id", "date" and "changesetid" as order-by
                // names.
                List<EnumQueryAttributeType> changesetOrderList =
                    new List<EnumQueryAttributeType>();
                changesetOrderList.Add(EnumQueryAttributeType.Id);
                changesetOrderList.Add(EnumQueryAttributeType.Date);
                changesetOrderList.Add(EnumQueryAttributeType.ChangesetId);

                result.SortingFields.Add(EnumQueryObjectType.Changeset,
                    changesetOrderList);
                //End of Changeset

                // Shelve
                ObjectTypeAttributes shelveAttributes = new ObjectTypeAttributes();
                shelveAttributes.AddAttribute("ID", EnumQueryAttributeType.Id);
                shelveAttributes.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                shelveAttributes.AddAttribute("ShelveId",
                    EnumQueryAttributeType.ShelveId);
                // Shelve's "Parent" reuses the changeset parent type, so it is typed exactly like
                // the Changeset object's "Parent" field.
                shelveAttributes.AddAttribute("Parent",
                    EnumQueryAttributeType.ChangesetParent);
                shelveAttributes.AddAttribute("Comment",
                    EnumQueryAttributeType.Comment);
                shelveAttributes.AddAttribute("Date",
                    EnumQueryAttributeType.Date);
                shelveAttributes.AddAttribute("Owner",
                    EnumQueryAttributeType.Owner);
                shelveAttributes.AddAttribute("Attribute",
                    EnumQueryAttributeType.AttributeTypeCommon);
                shelveAttributes.AddAttribute("AttrValue",
                    EnumQueryAttributeType.AttributeValueCommon);

                shelveAttributes.AddAttribute("ReplSrcServer",
                    EnumQueryAttributeType.ObjReplicationSourceServer);
                shelveAttributes.AddAttribute("ReplSrcRepository",
                    EnumQueryAttributeType.ObjReplicationSourceRepository);
                shelveAttributes.AddAttribute("ReplSrcId",
                    EnumQueryAttributeType.ObjReplicationSourceId);
                shelveAttributes.AddAttribute("ReplLogId",
                    EnumQueryAttributeType.ObjReplicationLogId);
                shelveAttributes.AddAttribute("ReplSrcDate",
                    EnumQueryAttributeType.ObjReplicationSourceDate);

                result.Objects.Add(EnumQueryObjectType.Shelve,
                    shelveAttributes);
                result.ObjectNames.Add("shelve",
                    EnumQueryObjectType.Shelve);
                result.ObjectAlias.Add("shelves",
                    EnumQueryObjectType.Shelve);
                // End of Shelve

                //User
                ObjectTypeAttributes userAttributes = new ObjectTypeAttributes();
                // Users have no ID, GUID, Date or Owner attributes, and no sorting entry.
                userAttributes.AddAttribute("Name", EnumQueryAttributeType.UserName);
                userAttributes.AddAttribute("Code", EnumQueryAttributeType.UserCode);
                userAttributes.AddAttribute("Active", EnumQueryAttributeType.UserActive);
                userAttributes.AddAttribute("Group", EnumQueryAttributeType.UserGroup);

                // Each block repeats the same three steps: attribute table, canonical name, then
                // aliases.
                result.Objects.Add(EnumQueryObjectType.User, userAttributes);
                result.ObjectNames.Add("user", EnumQueryObjectType.User);
                result.ObjectAlias.Add("users", EnumQueryObjectType.User);
                //End of User

                //Link
                ObjectTypeAttributes linkAttributes = new ObjectTypeAttributes();
                linkAttributes.AddAttribute("ID", EnumQueryAttributeType.Id);
                linkAttributes.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                linkAttributes.AddAttribute("Comment",
                    EnumQueryAttributeType.Comment);
                linkAttributes.AddAttribute("Date",
                    EnumQueryAttributeType.Date);
                linkAttributes.AddAttribute("Owner",
                    EnumQueryAttributeType.Owner);
                linkAttributes.AddAttribute("Type",
                    EnumQueryAttributeType.LinkType);
                linkAttributes.AddAttribute("SrcObj",
                    EnumQueryAttributeType.LinkSrcObj);
                linkAttributes.AddAttribute("DstObj",
                    EnumQueryAttributeType.LinkDstObj);

                result.Objects.Add(EnumQueryObjectType.Link, linkAttributes);
                result.ObjectNames.Add("link", EnumQueryObjectType.Link);
                result.ObjectAlias.Add("links", EnumQueryObjectType.Link);
                //End of Link

                //Merge
                ObjectTypeAttributes mergeAttributes = new ObjectTypeAttributes();
                mergeAttributes.AddAttribute("ID", EnumQueryAttributeType.Id);
                mergeAttributes.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                mergeAttributes.AddAttribute("Date",
                    EnumQueryAttributeType.Date);
                mergeAttributes.AddAttribute("Owner",
                    EnumQueryAttributeType.Owner);
                mergeAttributes.AddAttribute("Type",
                    EnumQueryAttributeType.LinkType);
                mergeAttributes.AddAttribute("SrcBranch",
                    EnumQueryAttributeType.MergeSrcBranch);
                mergeAttributes.AddAttribute("DstBranch",
                    EnumQueryAttributeType.MergeDstBranch);
                mergeAttributes.AddAttribute("SrcChangeset",
                    EnumQueryAttributeType.MergeSrcChangeset);
                mergeAttributes.AddAttribute("DstChangeset",
                    EnumQueryAttributeType.MergeDstChangeset);

                result.Objects.Add(EnumQueryObjectType.Merge, mergeAttributes);
                result.ObjectNames.Add("merge", EnumQueryObjectType.Merge);
                result.ObjectAlias.Add("merges", EnumQueryObjectType.Merge);
                //End of Merge

                //Attribute
                ObjectTypeAttributes attributeAttributes = new ObjectTypeAttributes();
                attributeAttributes.AddAttribute("ID", EnumQueryAttributeType.Id);
                attributeAttributes.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                attributeAttributes.AddAttribute("Comment",
                    EnumQueryAttributeType.Comment);
                attributeAttributes.AddAttribute("Date",
                    EnumQueryAttributeType.Date);
                attributeAttributes.AddAttribute("Owner",
                    EnumQueryAttributeType.Owner);
                attributeAttributes.AddAttribute("Type",
                    EnumQueryAttributeType.AttributeType);
                attributeAttributes.AddAttribute("SrcObj",
                    EnumQueryAttributeType.AttributeSrcObj);
                attributeAttributes.AddAttribute("Value",
                    EnumQueryAttributeType.AttributeValue);

                result.Objects.Add(EnumQueryObjectType.Attribute, attributeAttributes);
                result.ObjectNames.Add("attribute", EnumQueryObjectType.Attribute);
                result.ObjectAlias.Add("attributes", EnumQueryObjectType.Attribute);
                result.ObjectAlias.Add("attr", EnumQueryObjectType.Attribute);
                //End of Attribute

                //RemovedRealization
                ObjectTypeAttributes removedAttributes = new ObjectTypeAttributes();
                removedAttributes.AddAttribute("Comment",
                    EnumQueryAttributeType.Comment);
                removedAttributes.AddAttribute("Date",
                    EnumQueryAttributeType.Date);
                // The removed object's "DirRev" shares its type with the moved object's
                // "SrcDirRev".
                removedAttributes.AddAttribute("DirRev",
                    EnumQueryAttributeType.MoveSrcDirRev);
                removedAttributes.AddAttribute("Changeset",
                    EnumQueryAttributeType.RevisionChangeset);
                removedAttributes.AddAttribute("Branch",
                    EnumQueryAttributeType.RevisionBranch);
                removedAttributes.AddAttribute("Owner",
                    EnumQueryAttributeType.Owner);
                removedAttributes.AddAttribute("Item",
                    EnumQueryAttributeType.RevisionItem);
                removedAttributes.AddAttribute("ItemId",
                    EnumQueryAttributeType.RevisionItemId);

                result.Objects.Add(EnumQueryObjectType.RemovedRealization,
                    removedAttributes);
                result.ObjectNames.Add("removed",
                    EnumQueryObjectType.RemovedRealization);
                result.ObjectAlias.Add("rm",
                    EnumQueryObjectType.RemovedRealization);
                //End of RemovedRealization

                // MoveRealization
                ObjectTypeAttributes moveRevisionAttributes = new ObjectTypeAttributes();
                moveRevisionAttributes.AddAttribute("Comment",
                    EnumQueryAttributeType.Comment);
                moveRevisionAttributes.AddAttribute("Date",
                    EnumQueryAttributeType.Date);
                moveRevisionAttributes.AddAttribute("SrcDirRev",
                    EnumQueryAttributeType.MoveSrcDirRev);
                moveRevisionAttributes.AddAttribute("SrcChangeset",
                    EnumQueryAttributeType.MoveSrcChangeset);
                moveRevisionAttributes.AddAttribute("SrcBranch",
                    EnumQueryAttributeType.MoveSrcBranch);
                moveRevisionAttributes.AddAttribute("DstDirRev",
                    EnumQueryAttributeType.MoveDstDirRev);
                moveRevisionAttributes.AddAttribute("DstChangeset",
                    EnumQueryAttributeType.MoveDstChangeset);
                moveRevisionAttributes.AddAttribute("DstBranch",
                    EnumQueryAttributeType.MoveDstBranch);
                moveRevisionAttributes.AddAttribute("Owner",
                    EnumQueryAttributeType.Owner);
                moveRevisionAttributes.AddAttribute("Item",
                    EnumQueryAttributeType.RevisionItem);
                moveRevisionAttributes.AddAttribute("ItemId",
                    EnumQueryAttributeType.RevisionItemId);

                result.Objects.Add(EnumQueryObjectType.MoveRealization,
                    moveRevisionAttributes);
                result.ObjectNames.Add("moved",
                    EnumQueryObjectType.MoveRealization);
                result.ObjectAlias.Add("mv",
                    EnumQueryObjectType.MoveRealization);
                //End of MoveRealization

                //ReplicationSource
                ObjectTypeAttributes sourceAttributes = new ObjectTypeAttributes();
                // Replication sources use their own id type, not the shared Id, so their "ID" is
                // typed differently from the ID of other objects.
                sourceAttributes.AddAttribute("ID",
                    EnumQueryAttributeType.SourceId);
                sourceAttributes.AddAttribute("Server",
                    EnumQueryAttributeType.SourceServer);
                sourceAttributes.AddAttribute("RepositoryName",
                    EnumQueryAttributeType.SourceRepository);

                result.Objects.Add(EnumQueryObjectType.ReplicationSource,
                    sourceAttributes);
                result.ObjectNames.Add("replicationsource",
                    EnumQueryObjectType.ReplicationSource);
                result.ObjectAlias.Add("replsource",
                    EnumQueryObjectType.ReplicationSource);
                result.ObjectAlias.Add("source",
                    EnumQueryObjectType.ReplicationSource);
                //End of ReplicationSource

                //ReplicationLog
                ObjectTypeAttributes logAttributes = new ObjectTypeAttributes();
                logAttributes.AddAttribute("ID",
                    EnumQueryAttributeType.ReplicationLogId);
                logAttributes.AddAttribute("Date",
                    EnumQueryAttributeType.ReplicationLogDate);
                logAttributes.AddAttribute("Owner",
                    EnumQueryAttributeType.ReplicationLogOwner);
                logAttributes.AddAttribute("Package",
                    EnumQueryAttributeType.ReplicationLogPackage);
                logAttributes.AddAttribute("Branch",
                    EnumQueryAttributeType.ReplicationLogBranch);
                // The log reuses the source server and repository types, so those two fields are
                // typed the same as on ReplicationSource.
                logAttributes.AddAttribute("Server",
                    EnumQueryAttributeType.SourceServer);
                logAttributes.AddAttribute("RepositoryName",
                    EnumQueryAttributeType.SourceRepository);

                result.Objects.Add(EnumQueryObjectType.ReplicationLog,
                    logAttributes);
                result.ObjectNames.Add("replicationlog",
                    EnumQueryObjectType.ReplicationLog);
                result.ObjectAlias.Add("replication",
                    EnumQueryObjectType.ReplicationLog);
                //End of ReplicationLog

                // Review
                ObjectTypeAttributes reviewAttributes = new ObjectTypeAttributes();
                reviewAttributes.AddAttribute("Id", EnumQueryAttributeType.Id);
                reviewAttributes.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                reviewAttributes.AddAttribute("Date",
                    EnumQueryAttributeType.Date);
                reviewAttributes.AddAttribute("ModifiedDate",
                    EnumQueryAttributeType.ReviewModifiedDate);
                reviewAttributes.AddAttribute("Comment",
                    EnumQueryAttributeType.Comment);
                reviewAttributes.AddAttribute("Owner",
                    EnumQueryAttributeType.Owner);
                reviewAttributes.AddAttribute("Title",
                    EnumQueryAttributeType.ReviewTitle);
                // "Reviewer" and "Assignee" are two names for one attribute type.
                reviewAttributes.AddAttribute("Reviewer",
                    EnumQueryAttributeType.ReviewAssignee);
                reviewAttributes.AddAttribute("Assignee",
                    EnumQueryAttributeType.ReviewAssignee);
                // "Status" and "CodeReviewStatus" share a type, matching the two spellings that
                // GetOrderByFieldType accepts for ReviewStatus.
                reviewAttributes.AddAttribute("Status",
                    EnumQueryAttributeType.ReviewStatus);
                reviewAttributes.AddAttribute("CodeReviewStatus",
                    EnumQueryAttributeType.ReviewStatus);
                reviewAttributes.AddAttribute("Target",
                    EnumQueryAttributeType.ReviewTarget);
                reviewAttributes.AddAttribute("TargetId",
                    EnumQueryAttributeType.ReviewTargetId);
                reviewAttributes.AddAttribute("TargetType",
                    EnumQueryAttributeType.ReviewTargetType);
                // Together with "Destination" and "TargetType" below, this gives
                // FindMergeRequestFilter a registered attribute for each field its injected
                // predicates use.
                reviewAttributes.AddAttribute("MergeRequestStatus",
                    EnumQueryAttributeType.ReviewMergeRequestStatus);
                reviewAttributes.AddAttribute("Destination",
                    EnumQueryAttributeType.ReviewMergeDestinationBranch);

                result.Objects.Add(EnumQueryObjectType.Review,
                    reviewAttributes);
                result.ObjectNames.Add("review",
                    EnumQueryObjectType.Review);
                result.ObjectAlias.Add("reviews",
                    EnumQueryObjectType.Review);
                // A second canonical name for Review, so GetObjectList prints a MERGEREQUEST block
                // as well. FindMergeRequestFilter uses this spelling and its plural to tell
                // merge-request queries apart from plain review queries.
                result.ObjectNames.Add("mergerequest",
                    EnumQueryObjectType.Review);
                result.ObjectAlias.Add("mergerequests",
                    EnumQueryObjectType.Review);

                // Review sorting covers "date", "modifieddate", "status"/"codereviewstatus" and
                // "mergerequeststatus".
                List<EnumQueryAttributeType> reviewOrderList =
                    new List<EnumQueryAttributeType>();
                reviewOrderList.Add(EnumQueryAttributeType.Date);
                reviewOrderList.Add(EnumQueryAttributeType.ReviewModifiedDate);
                reviewOrderList.Add(EnumQueryAttributeType.ReviewStatus);
                reviewOrderList.Add(EnumQueryAttributeType.ReviewMergeRequestStatus);

                result.SortingFields.Add(EnumQueryObjectType.Review, reviewOrderList);
                // End Review

                // ReviewComment
                ObjectTypeAttributes reviewCommentAttributes = new ObjectTypeAttributes();
                reviewCommentAttributes.AddAttribute("Id", EnumQueryAttributeType.Id);
                reviewCommentAttributes.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                reviewCommentAttributes.AddAttribute("Date",
                    EnumQueryAttributeType.Date);
                reviewCommentAttributes.AddAttribute("Comment",
                    EnumQueryAttributeType.Comment);
                reviewCommentAttributes.AddAttribute("Owner",
                    EnumQueryAttributeType.Owner);
                reviewCommentAttributes.AddAttribute("RevisionId",
                    EnumQueryAttributeType.CommentRevisionId);
                reviewCommentAttributes.AddAttribute("ReviewId",
                    EnumQueryAttributeType.CommentReviewId);
                // "ReviewId" and "Review" are interchangeable field names for comments.
                reviewCommentAttributes.AddAttribute("Review",
                    EnumQueryAttributeType.CommentReviewId);
                // "Location" is the target of the "line" rewrite in FindCommentFilter; this
                // registration is what lets the rewritten predicate be typed.
                reviewCommentAttributes.AddAttribute("Location",
                    EnumQueryAttributeType.CommentLocationSpec);

                result.Objects.Add(EnumQueryObjectType.ReviewComment,
                    reviewCommentAttributes);
                result.ObjectNames.Add("reviewcomment",
                    EnumQueryObjectType.ReviewComment);
                result.ObjectAlias.Add("reviewcomments",
                    EnumQueryObjectType.ReviewComment);
                result.ObjectAlias.Add("revcomm",
                    EnumQueryObjectType.ReviewComment);
                result.ObjectAlias.Add("revcom",
                    EnumQueryObjectType.ReviewComment);
                result.ObjectAlias.Add("rc",
                    EnumQueryObjectType.ReviewComment);
                // ReviewComment

                // ChangeReviewComment
                ObjectTypeAttributes changeReviewCommentAttributes = new ObjectTypeAttributes();
                changeReviewCommentAttributes.AddAttribute("Id", EnumQueryAttributeType.Id);
                changeReviewCommentAttributes.AddAttribute("GUID", EnumQueryAttributeType.Guid);
                changeReviewCommentAttributes.AddAttribute("Date",
                    EnumQueryAttributeType.Date);
                // Using CommentModifiedDate here, not ReviewModifiedDate, is what the
                // ChangeReviewComment branch in GetOrderByFieldType expects.
                changeReviewCommentAttributes.AddAttribute("ModifiedDate",
                    EnumQueryAttributeType.CommentModifiedDate);
                changeReviewCommentAttributes.AddAttribute("Comment",
                    EnumQueryAttributeType.Comment);
                changeReviewCommentAttributes.AddAttribute("Owner",
                    EnumQueryAttributeType.Owner);
                changeReviewCommentAttributes.AddAttribute("RevisionId",
                    EnumQueryAttributeType.CommentRevisionId);
                changeReviewCommentAttributes.AddAttribute("ReviewId",
                    EnumQueryAttributeType.CommentReviewId);
                changeReviewCommentAttributes.AddAttribute("Review",
                    EnumQueryAttributeType.CommentReviewId);
                changeReviewCommentAttributes.AddAttribute("Location",
                    EnumQueryAttributeType.CommentLocationSpec);
                changeReviewCommentAttributes.AddAttribute("Parent",
                    EnumQueryAttributeType.CommentParentId);
                changeReviewCommentAttributes.AddAttribute("Type",
                    EnumQueryAttributeType.CommentType);
                changeReviewCommentAttributes.AddAttribute("Changeset",
                    EnumQueryAttributeType.CommentChangesetId);
                changeReviewCommentAttributes.AddAttribute("AppliedInChangeset",
                    EnumQueryAttributeType.CommentAppliedInChangesetId);

                result.Objects.Add(EnumQueryObjectType.ChangeReviewComment,
                    changeReviewCommentAttributes);
                result.ObjectNames.Add("changereviewcomment",
                    EnumQueryObjectType.ChangeReviewComment);
                result.ObjectAlias.Add("changereviewcomments",
                    EnumQueryObjectType.ChangeReviewComment);
                result.ObjectAlias.Add("crc",
                    EnumQueryObjectType.ChangeReviewComment);

                // Only ChangeReviewComment has a sorting list among the two comment types; plain
                // ReviewComment accepts only the default ordering.
                List<EnumQueryAttributeType> changeReviewCommentOderList =
                    new List<EnumQueryAttributeType>();
                changeReviewCommentOderList.Add(EnumQueryAttributeType.CommentReviewId);
                changeReviewCommentOderList.Add(EnumQueryAttributeType.Date);
                changeReviewCommentOderList.Add(EnumQueryAttributeType.CommentModifiedDate);

                result.SortingFields.Add(EnumQueryObjectType.ChangeReviewComment,
                    changeReviewCommentOderList);
                // End ChangeReviewComment

                //SecuredPath
                ObjectTypeAttributes securedPathAttributes = new ObjectTypeAttributes();
                securedPathAttributes.AddAttribute("ID",
                    EnumQueryAttributeType.Id);
                securedPathAttributes.AddAttribute("Path",
                    EnumQueryAttributeType.SecuredPath);
                securedPathAttributes.AddAttribute("Tag",
                    EnumQueryAttributeType.SecuredPathTag);
                securedPathAttributes.AddAttribute("Date",
                    EnumQueryAttributeType.Date);
                securedPathAttributes.AddAttribute("Owner",
                    EnumQueryAttributeType.Owner);

                result.Objects.Add(EnumQueryObjectType.SecuredPath,
                                   securedPathAttributes);
                result.ObjectNames.Add("securedpath",
                    EnumQueryObjectType.SecuredPath);
                result.ObjectAlias.Add("securedpaths",
                    EnumQueryObjectType.SecuredPath);
                result.ObjectAlias.Add("secpath",
                    EnumQueryObjectType.SecuredPath);
                result.ObjectAlias.Add("secpaths",
                    EnumQueryObjectType.SecuredPath);
                // "sp" is the shortest alias here; adding it again anywhere else would make Build
                // throw.
                result.ObjectAlias.Add("sp",
                    EnumQueryObjectType.SecuredPath);

                // The returned tables are never changed after this point.
                return result;
            }
        }

        /// <summary>
        /// Recognises a condition of the form GUID = 'list...': the field type is Guid, the
        /// operator is exactly "=", there is no second bound, and the value is a string that starts
        /// with "list" in any letter case. A GUID compared with "!=" or with a non-string value is
        /// not treated as a list.
        /// </summary>
        static bool IsGuidListPredicate(Predicate p)
        {
            if (p.FieldType != EnumQueryAttributeType.Guid)
                return false;

            // An ordinal string comparison on the operator text, so only the literal "="
            // qualifies.
            if (p.Operator != "=")
                return false;

            // A non-null Object2 means a between predicate, which is never treated as a list.
            if (p.Object2 != null)
                return false;

            // A value that is not a string cannot carry the prefix, so it fails here before the
            // cast below.
            if (!(p.Object1.QueryValue is string))
                return false;

            // The match ignores case, so "LIST" and "List" at the start of the value both qualify.
            return ((string)p.Object1.QueryValue).
                StartsWith("list", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Handles comment queries, where users give a 1-based "line" and the stored comment
        /// location is 0-based.
        /// </summary>
        static class FindCommentFilter
        {
            /// <summary>
            /// Both comment object types get the rewrite, whichever name or alias selected them.
            /// </summary>
            internal static bool IsFindCommentFilter(Query q)
            {
                return q.ObjectType == EnumQueryObjectType.ReviewComment
                    || q.ObjectType == EnumQueryObjectType.ChangeReviewComment;
            }

            /// <summary>
            /// Renames each "line" predicate to "Location" and shifts its value down by one. It
            /// must run before field types are assigned in DoSemanticAnalysis.
            /// </summary>
            internal static void TranslateLineToLocationFilterIfNeeded(
                Query q, string stringQuery)
            {
                // Comment queries without a where clause have nothing to rewrite.
                if (q.Conditions == null)
                    return;

                Predicate[] predicates = q.Conditions.GetPredicates();

                // Predicates are changed in place through the references in the array, so the
                // rewrite is visible in q.Conditions without rebuilding the tree.
                foreach (Predicate p in predicates)
                {
                    // Matches "line", "Line" and "LINE" alike; every other field is left
                    // untouched.
                    if (!StringComparer.InvariantCultureIgnoreCase.Equals(
                            p.FieldName, LINE_FIELD))
                        continue;

                    // Called before the cast below, which reads the value as a long once this
                    // check has run.
                    AttributeChecker.CheckCommentLine(
                        p, p.Object1, stringQuery);

                    // Worked example: line = 5 becomes a new string value "4", and line = 1
                    // becomes "0". The value is stored as a string, so the later CheckAttribute on
                    // "Location" receives text rather than the long.
                    long line = (long)p.Object1.QueryValue;

                    // comment locations are 0-based
                    p.Object1 = new PredicateValue((line - 1).ToString());
                    // After the rename the predicate reads as a Location condition, which the
                    // ReviewComment and ChangeReviewComment attribute tables both define.
                    p.FieldName = LOCATION_FIELD;
                }
            }

            /// <summary>
            /// Compared case-insensitively above, so this constant's casing does not matter for
            /// matching.
            /// </summary>
            const string LINE_FIELD = "line";
            /// <summary>
            /// Must equal an attribute name registered for both comment types, or the field type
            /// lookup would not find it.
            /// </summary>
            const string LOCATION_FIELD = "Location";
        }

        /// <summary>
        /// Narrows review queries that use the mergerequest spelling by ANDing three extra
        /// predicates onto the user's conditions.
        /// </summary>
        static class FindMergeRequestFilter
        {
            /// <summary>
            /// "review" and "reviews" also resolve to the Review type, but they fail the name check
            /// below and get no extra filter.
            /// </summary>
            internal static bool IsFindMergeRequestQuery(Query q)
            {
                if (q.ObjectType != EnumQueryObjectType.Review)
                    return false;

                // Compares the name exactly as typed in the query, ignoring case, and not the
                // resolved type.
                return StringComparer.InvariantCultureIgnoreCase.Equals(
                           q.ObjectName, "mergerequest") ||
                       StringComparer.InvariantCultureIgnoreCase.Equals(
                           q.ObjectName, "mergerequests");
            }

            /// <summary>
            /// Builds a fresh filter for each query, so no Condition instance is shared between
            /// queries.
            /// </summary>
            internal static void InjectMergeRequestFilter(Query q)
            {
                // Built before being attached; AddTopLevelCondition decides whether it replaces or
                // wraps the existing conditions.
                Condition conditionToAdd = BuildMergeRequestFilter();
                AddTopLevelCondition(q, conditionToAdd);
            }

            /// <summary>
            /// Produces a flat condition of three predicates joined by AND. The Operators list
            /// keeps one entry fewer than Conditions, so the two "AND" entries sit between the
            /// three predicates.
            /// </summary>
            static Condition BuildMergeRequestFilter()
            {
                Condition result = new Condition();

                // Excludes reviews whose merge request status equals the localized "none" status
                // name, so the compared text follows the current localization.
                Predicate pMrStatus = new Predicate(
                    field: "MergeRequestStatus",
                    operatorString: "!=",
                    v1: Codice.Client.BaseCommands.BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.MergeRequestStatusNone),
                    v2: null);

                // Each Add to Conditions is followed by the operator that links it to the next
                // predicate; the last predicate gets none.
                result.Conditions.Add(pMrStatus);
                result.Operators.Add("AND");

                // Excludes the destination value -1 held in MERGE_REQUEST_NO_BRANCH_DESTINATION.
                Predicate pDestinationBranch = new Predicate(
                    field: "Destination",
                    operatorString: "!=",
                    v1: MERGE_REQUEST_NO_BRANCH_DESTINATION,
                    v2: null);

                result.Conditions.Add(pDestinationBranch);
                result.Operators.Add("AND");

                // Keeps only reviews whose target type equals the text "Branch".
                Predicate pTargetType = new Predicate(
                    field: "TargetType",
                    operatorString: "=",
                    v1: MERGE_REQUEST_BRANCH_TARGET_TYPE,
                    v2: null);

                // The last predicate has no trailing operator, which keeps Operators at two
                // entries for three Conditions.
                result.Conditions.Add(pTargetType);

                return result;
            }

            /// <summary>
            /// Attaches the filter at the top of the condition tree, so operators inside the user's
            /// conditions cannot weaken it.
            /// </summary>
            static void AddTopLevelCondition(
                Query q, Condition conditionToAdd)
            {
                // With no user conditions the filter becomes the whole condition tree, with no
                // wrapper.
                if (q.Conditions == null)
                {
                    q.Conditions = conditionToAdd;
                    return;
                }

                // Wrapping keeps the user's tree as one operand. For example, "owner = 'a' or date
                // > x" becomes (owner OR date) AND filter, rather than OR binding to the injected
                // predicates.
                Condition topLevelCondition = new Condition();
                topLevelCondition.Conditions.Add(q.Conditions);
                topLevelCondition.Conditions.Add(conditionToAdd);
                // One operator for two operands, keeping the same count rule as in
                // BuildMergeRequestFilter.
                topLevelCondition.Operators.Add("AND");

                q.Conditions = topLevelCondition;
            }

            /// <summary>
            /// Declared as long, so the injected Destination predicate carries a numeric value, not
            /// a string.
            /// </summary>
            const long MERGE_REQUEST_NO_BRANCH_DESTINATION = -1;
            /// <summary>
            /// Compared against "TargetType" with "="; this literal must match the target type text
            /// that the checker accepts for that field.
            /// </summary>
            const string MERGE_REQUEST_BRANCH_TARGET_TYPE = "Branch";
        }
    }
}
