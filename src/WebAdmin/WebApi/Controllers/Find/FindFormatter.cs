/*
 * Turns find-query results into JSON arrays for the REST API. GetJsonOutput picks a per-type
 * Format method and uses it on each result row. Each Format method walks the requested field names
 * in order: the five names shared by repository objects go to FillRepObjectFields, and the rest go
 * to a type-specific switch. Owner names, branch names and item paths are not looked up row by
 * row. Each one is added as a JProperty with no value and registered with a resolver, and one
 * batched Resolve call per resolver later fills in every registered property. Default field lists
 * per type come from a static cache. The nested FindBranchWithReviewFormatter flattens
 * branch/review pairs into one object using prefixed field names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WebAdmin.WebApi.Controllers.Queries;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.Utils;
using Codice.CM.Data;
using Newtonsoft.Json.Linq;

namespace WebAdmin.WebApi.Controllers.Find
{
    /// <summary>
    /// Stateless apart from two read-only static tables built once at type initialisation: the
    /// shared field names and the per-type default field lists. Every resolver is created per call,
    /// so concurrent calls share no mutable state.
    /// </summary>
    internal static class FindFormatter
    {
        /// <summary>
        /// Builds one JSON object per element of queryResult, in the list's order. Each element
        /// must be of the info type that the switch expects for the given type. The array is
        /// returned only after every deferred name has been resolved, so callers receive fully
        /// populated objects.
        /// </summary>
        internal static JArray GetJsonOutput(
            uint orgId,
            RepId repId,
            EnumQueryObjectType type,
            IList queryResult,
            List<string> fields)
        {
            // A null field list means "use this type's defaults". The cached list is shared by all
            // calls and must not be modified. The cache holds exactly the types the switch
            // handles, so with null fields an unhandled type fails at this lookup with a
            // KeyNotFoundException and never reaches the default case.
            if (fields == null)
                fields = mObjectFieldsCache[type];

            // A single OwnerResolver collects every owner or assignee placeholder across all rows,
            // including the nested ones in merges, links and attributes. The SEID lookup therefore
            // runs once per call and not once per row.
            OwnerResolver ownerResolver = new OwnerResolver();

            JArray output = new JArray();
            switch (type)
            {
                case EnumQueryObjectType.Branch:
                    // The foreach performs an explicit cast on each element of the non-generic
                    // IList. An element of another type throws InvalidCastException partway
                    // through, and the partly built output is discarded.
                    foreach (BranchInfo branchInfo in queryResult)
                    {
                        output.Add(FormatBranch(branchInfo, fields, ownerResolver));
                    }
                    break;
                case EnumQueryObjectType.Changeset:
                    foreach (ChangesetExtendedInfo changesetInfo in queryResult)
                    {
                        output.Add(FormatChangeset(changesetInfo, fields, ownerResolver));
                    }
                    break;
                case EnumQueryObjectType.Shelve:
                    // Shelves are read as plain ChangesetInfo, not the extended type used for
                    // changesets, because FormatShelve needs no branch name.
                    foreach (ChangesetInfo shelveInfo in queryResult)
                    {
                        output.Add(FormatShelve(shelveInfo, fields, ownerResolver));
                    }
                    break;
                case EnumQueryObjectType.LinkEntity:
                    foreach (LinkInfo linkInfo in queryResult)
                    {
                        output.Add(FormatLinkEntity(linkInfo, fields, ownerResolver));
                    }
                    break;
                case EnumQueryObjectType.AttributeEntity:
                    foreach (AttributeInfo attributeInfo in queryResult)
                    {
                        output.Add(FormatAttributeEntity(attributeInfo, fields, ownerResolver));
                    }
                    break;
                case EnumQueryObjectType.User:
                    // User results are bare SEIDs. The display name is resolved through the same
                    // owner resolver that handles owners.
                    foreach (SEID userInfo in queryResult)
                    {
                        output.Add(FormatUser(userInfo, fields, ownerResolver));
                    }
                    break;
                case EnumQueryObjectType.Marker:
                    foreach (MarkerExtendedInfo markerInfo in queryResult)
                    {
                        output.Add(FormatLabel(markerInfo, fields, ownerResolver));
                    }
                    break;
                case EnumQueryObjectType.Revision:
                    // Branch and item-path resolvers are needed only for revisions, so they are
                    // built just here. They are bound to this organisation, repository and the
                    // implicit transaction constant for their batched queries.
                    BranchResolver brResolver = new BranchResolver(orgId, repId, Constants.IMPLICIT_TRANSACTION);
                    ItemPathResolver itemResolver = new ItemPathResolver(orgId, repId, Constants.IMPLICIT_TRANSACTION);

                    foreach (RevisionInfo revInfo in queryResult)
                    {
                        output.Add(FormatRevision(revInfo, fields, ownerResolver, brResolver, itemResolver));
                    }
           
                    // Both resolvers must run after the loop has registered every row's
                    // placeholders and before the method returns. Otherwise the "branch" and
                    // "path" properties would be left without a value.
                    brResolver.Resolve();
                    itemResolver.Resolve();
                    break;
                case EnumQueryObjectType.Merge:
                    foreach (MergeLinkRealizationInfo linkInfo in queryResult)
                    {
                        output.Add(FormatMerge(linkInfo, fields, ownerResolver));
                    }
                    break;
                case EnumQueryObjectType.Link:
                    foreach (LinkRealizationInfo linkInfo in queryResult)
                    {
                        output.Add(FormatLink(linkInfo, fields, ownerResolver));
                    }
                    break;
                case EnumQueryObjectType.Attribute:
                    foreach (AttributeRealizationInfo attReal in queryResult)
                    {
                        output.Add(FormatAttribute(attReal, fields, ownerResolver));
                    }
                    break;
                case EnumQueryObjectType.ReplicationSource:
                    // Replication sources carry no owner, so no resolver is passed.
                    foreach (ReplicationSourceInfo replSourceInfo in queryResult)
                    {
                        output.Add(FormatReplicationSource(replSourceInfo, fields));
                    }
                    break;
                case EnumQueryObjectType.ReplicationLog:
                    foreach (ReplicationLogEntryInfo replLogInfo in queryResult)
                    {
                        output.Add(FormatReplicationLog(replLogInfo, fields, ownerResolver));
                    }
                    break;
                case EnumQueryObjectType.Review:
                    foreach (ReviewInfo review in queryResult)
                    {
                        output.Add(FormatReview(review, fields, ownerResolver));
                    }
                    break;
                case EnumQueryObjectType.ReviewComment:
                    foreach (ReviewCommentInfo comment in queryResult)
                    {
                        output.Add(FormatReviewComment(comment, fields, ownerResolver));
                    }
                    break;
                case EnumQueryObjectType.SecuredPath:
                    foreach (SecuredPathInfo securedPathInfo in queryResult)
                    {
                        output.Add(FormatSecuredPath(securedPathInfo, fields, ownerResolver));
                    }
                    break;
                case EnumQueryObjectType.RemovedRealization:
                    foreach (RemovedRealizationInfo rm in queryResult)
                    {
                        output.Add(FormatRemoveRealization(rm, fields, ownerResolver));
                    }

                    break;
                case EnumQueryObjectType.MoveRealization:
                    foreach (MoveRealizationInfo mv in queryResult)
                    {
                        output.Add(FormatMoveRealization(mv, fields, ownerResolver));
                    }

                    break;
                // Reached only when a field list was supplied for a type with no formatter. The
                // message uses the lower-cased enum name.
                default:
                    throw new Exception(string.Format(
                        "The find REST API cannot process {0} queries",
                        type.ToString().ToLower()));
            }

            // Runs last, after every Format call, because the JProperty objects registered during
            // formatting are already inside output. Setting their values here updates the returned
            // tree in place.
            ownerResolver.Resolve();
            return output;
        }

        /// <summary>
        /// Returns null for a null changeset. FormatMerge relies on this when a merge endpoint is
        /// not a ChangesetExtendedInfo.
        /// </summary>
        static JObject FormatChangeset(
            ChangesetExtendedInfo cset,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            if (cset == null)
                return null;

            JObject output = new JObject();
            // Properties are added in the order of the field list, so the JSON property order
            // follows the request. A name repeated in fields makes JObject.Add throw, because the
            // property already exists.
            foreach (string field in fields)
            {
                // The five shared names are handled the same way for every repository object, so a
                // type-specific switch only needs its own extra fields.
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(cset, field, output, ownerResolver);
                    continue;
                }

                // A field name that matches neither the shared names nor a case here adds nothing,
                // and no error is raised.
                switch (field)
                {
                    case "changesetid":
                        output.Add(
                            "changesetid",
                            cset.ChangesetId);
                        break;
                    case "branch":
                        output.Add(
                            "branch",
                            cset.BranchName);
                        break;
                    case "parent":
                        output.Add(
                            "parent",
                            cset.ParentId);
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// Unlike the changeset and shelve formatters, this method has no null guard, so a null
        /// element fails on first field access.
        /// </summary>
        static JObject FormatBranch(
            BranchInfo branch,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject output = new JObject();
            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(branch, field, output, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "name":
                        output.Add("name", branch.Name);
                        break;
                    case "changeset":
                        output.Add("changeset", branch.Changeset);
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// For labels the branch is written straight from BranchName on the result. It does not go
        /// through a resolver the way revision branches do.
        /// </summary>
        static JObject FormatLabel(
            MarkerExtendedInfo label,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject output = new JObject();
            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(label, field, output, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "name":
                        output.Add("name", label.Name);
                        break;
                    case "changeset":
                        output.Add("changeset", label.Changeset);
                        break;
                    case "branch":
                        output.Add("branch", label.BranchName);
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// Link-type entities have only a name beyond the shared repository-object fields.
        /// </summary>
        static JObject FormatLinkEntity(
            LinkInfo link,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject output = new JObject();
            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(link, field, output, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "name":
                        output.Add("name", link.Name);
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// Attribute-type entities have only a name beyond the shared fields. Attribute values per
        /// object are handled by FormatAttribute.
        /// </summary>
        static JObject FormatAttributeEntity(
            AttributeInfo attribute,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject output = new JObject();
            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(attribute, field, output, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "name":
                        output.Add("name", attribute.Name);
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// Works like FormatChangeset except for the id sign, and it has no "branch" field. A null
        /// shelve yields null.
        /// </summary>
        static JObject FormatShelve(
            ChangesetInfo cset,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            if (cset == null)
                return null;

            JObject output = new JObject();
            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(cset, field, output, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    // The stored ChangesetId is negated on output. A shelve stored with
                    // ChangesetId -5 is reported as shelveid 5. The shared "id" field is not
                    // negated.
                    case "shelveid":
                        output.Add(
                            "shelveid",
                            - cset.ChangesetId);
                        break;
                    case "parent":
                        output.Add(
                            "parent",
                            cset.ParentId);
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// Users have none of the shared repository-object fields, so every field name goes
        /// straight to the switch. The fields "id", "date" or "owner" add nothing here.
        /// </summary>
        static JObject FormatUser(
            SEID user,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject output = new JObject();
            foreach (string field in fields)
            {
                switch (field)
                {
                    case "name":
                        // The name property is created empty, and the owner resolver fills it in
                        // with the user's resolved name after all rows are built.
                        JProperty nameProp = new JProperty("name");
                        ownerResolver.AddOwnerToResolve(nameProp, user);
                        output.Add(nameProp);
                        break;
                    case "code":
                        // "code" exposes the raw Data value of the SEID.
                        output.Add("code", user.Data);
                        break;
                    case "group":
                        output.Add("group", user.IsGroup);
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// The base, src and dst endpoints are expanded into nested changeset objects. Their owners
        /// are registered with the same resolver, so they are resolved in the single batch at the
        /// end.
        /// </summary>
        static JObject FormatMerge(
            MergeLinkRealizationInfo merge,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject output = new JObject();
            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(merge, field, output, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "type":
                        output.Add("type", merge.LinkName);
                        break;
                    // The nested changeset always uses the full default changeset field list,
                    // whatever fields the caller asked for. The "as" cast yields null for an
                    // endpoint of another type, and FormatChangeset then returns null for that
                    // property.
                    case "base":
                        output.Add("base",
                            FormatChangeset(
                                merge.BaseObject as ChangesetExtendedInfo,
                                mObjectFieldsCache[EnumQueryObjectType.Changeset],
                                ownerResolver));
                        break;
                    case "src":
                        output.Add("src",
                            FormatChangeset(
                                merge.SourceObject as ChangesetExtendedInfo,
                                mObjectFieldsCache[EnumQueryObjectType.Changeset],
                                ownerResolver));
                        break;
                    case "dst":
                        output.Add("dst",
                            FormatChangeset(
                                merge.DestinationObject as ChangesetExtendedInfo,
                                mObjectFieldsCache[EnumQueryObjectType.Changeset],
                                ownerResolver));
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// Link realizations expose the link name and both endpoints. The endpoints are summarised
        /// with FormatRepObject and not formatted by their own type.
        /// </summary>
        static JObject FormatLink(
            LinkRealizationInfo link,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject output = new JObject();
            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(link, field, output, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "type":
                        output.Add("type", link.LinkName);
                        break;
                    case "src":
                        // FormatRepObject always writes id, date, comment and owner for the
                        // endpoint, and returns null if the endpoint is missing.
                        output.Add("src",
                            FormatRepObject(link.SourceObject, ownerResolver));
                        break;
                    case "dst":
                        output.Add("dst",
                            FormatRepObject(link.DestinationObject, ownerResolver));
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// Attribute realizations carry the attribute name, its value and the object the attribute
        /// is set on. That object is summarised the same way as link endpoints.
        /// </summary>
        static JObject FormatAttribute(
            AttributeRealizationInfo attReal,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject output = new JObject();
            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(attReal, field, output, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "name":
                        output.Add("name", attReal.AttributeName);
                        break;
                    case "value":
                        output.Add("value", attReal.Value);
                        break;
                    case "src":
                        output.Add("src",
                            FormatRepObject(attReal.SourceObject, ownerResolver));
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// Uses only its own switch. "id" is read from the source's own Id, and names outside the
        /// four cases add nothing.
        /// </summary>
        static JObject FormatReplicationSource(
            ReplicationSourceInfo replSource,
            List<string> fields)
        {
            JObject output = new JObject();
            foreach (string field in fields)
            {
                switch (field)
                {
                    case "id":
                        output.Add("id", replSource.Id);
                        break;
                    case "server":
                        output.Add("server", replSource.Server);
                        break;
                    case "repository":
                        output.Add("repository", replSource.RepositoryName);
                        break;
                    case "guid":
                        output.Add("guid", replSource.GUID);
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// Replication log entries bypass FillRepObjectFields. "id", "date" and "owner" are handled
        /// directly, so "comment" and "guid" produce no output for this type.
        /// </summary>
        static JObject FormatReplicationLog(
            ReplicationLogEntryInfo replLog,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject output = new JObject();
            foreach (string field in fields)
            {
                switch (field)
                {
                    case "id":
                        output.Add("id", replLog.Id);
                        break;
                    case "server":
                        // Server and repository come from the entry's Source. A null Source would
                        // throw when either field is requested.
                        output.Add("server", replLog.Source.Server);
                        break;
                    case "repository":
                        output.Add("repository", replLog.Source.RepositoryName);
                        break;
                    case "package":
                        output.Add("package", replLog.bPackage);
                        break;
                    case "date":
                        output.Add("date", replLog.UtcTimeStamp);
                        break;
                    case "owner":
                        JProperty ownerProp = new JProperty("owner");
                        ownerResolver.AddOwnerToResolve(ownerProp, replLog.Owner);
                        output.Add(ownerProp);
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// Internal so that other formatters can reuse it. A caller that passes its own resolvers
        /// must call Resolve on the owner, branch and path resolvers afterwards, or the deferred
        /// properties stay empty. A null revision yields null.
        /// </summary>
        internal static JObject FormatRevision(
            RevisionInfo rev,
            List<string> fields,
            OwnerResolver ownerResolver,
            BranchResolver branchResolver,
            ItemPathResolver pathResolver)
        {
            if (rev == null)
                return null;

            JObject output = new JObject();
            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(rev, field, output, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "changeset":
                        output.Add("changeset", rev.Changeset);
                        break;
                    case "size":
                        output.Add("size", rev.Size);
                        break;
                    case "type":
                        // The revision type enum is mapped to a short lower-case token by
                        // GetRevisionType.
                        output.Add("type", GetRevisionType(rev.Type));
                        break;
                    case "parent":
                        output.Add("parent", rev.ParentId);
                        break;
                    case "itemid":
                        output.Add("itemid", rev.ItemId);
                        break;
                    // Requesting "hash" writes two properties: the base64 hash bytes and
                    // "hashAlgorithm" with a capital A. A separate "hashalgorithm" field request
                    // writes a differently named lower-case property, so both can appear in one
                    // object without clashing.
                    case "hash":
                        output.Add("hash",
                            Convert.ToBase64String(rev.Hash.Hash, Base64FormattingOptions.None));
                        output.Add("hashAlgorithm",
                            HashAlgorithmTypeJsonConverter.ToRestApiString(rev.Hash.HashAlgorithm));
                        break;
                    case "hashalgorithm":
                        // An empty hash yields an empty string instead of a display name. The
                        // "hash" case above has no such check.
                        output.Add("hashalgorithm",
                            rev.Hash.IsEmpty ? string.Empty : HashAlgorithmTypeDisplay.GetDisplayName(rev.Hash.HashAlgorithm));
                        break;
                    case "path":
                        // The path is not stored on the revision. The item id is queued with the
                        // path resolver, which fills in the property with the item's last known
                        // name in one query for all rows.
                        JProperty pathProp = new JProperty("path");
                        pathResolver.AddItemToResolve(pathProp, rev.ItemId);
                        output.Add(pathProp);
                        break;
                    case "branch":
                        // The branch is stored as an id. Its name is filled in later by the branch
                        // resolver, and branches it cannot find get an empty string.
                        JProperty branchProp = new JProperty("branch");
                        branchResolver.AddBranchToResolve(branchProp, rev.BranchId);
                        output.Add(branchProp);
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// Maps the four known revision types to "bin", "text", "dir" and "symlink". Any other
        /// value becomes an empty string and never throws.
        /// </summary>
        static string GetRevisionType(EnumRevisionType type)
        {
            switch (type)
            {
                case EnumRevisionType.enBinaryFile:
                    return "bin";
                case EnumRevisionType.enTextFile:
                    return "text";
                case EnumRevisionType.enDirectory:
                    return "dir";
                case EnumRevisionType.enSymLink:
                    return "symlink";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Reviews combine the shared fields with title, status and target details. The assignee is
        /// resolved through the owner resolver like any owner.
        /// </summary>
        static JObject FormatReview(
            ReviewInfo review,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject output = new JObject();
            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(review, field, output, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "title":
                        output.Add("title",
                            review.Title);
                        break;
                    case "status":
                        // Status is written as the numeric StatusId, not a name.
                        output.Add("status",
                            review.StatusId);
                        break;
                    case "targettype":
                        output.Add("targettype",
                            review.TargetType.ToString().ToLower());
                        break;
                    case "target":
                        output.Add("target",
                            review.TargetId);
                        break;
                    case "assignee":
                        JProperty assigneeProp = new JProperty("assignee");
                        ownerResolver.AddOwnerToResolve(assigneeProp, review.Assignee);
                        output.Add(assigneeProp);
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// Review comments add the ids of the revision and review they belong to, plus the location
        /// spec string as stored.
        /// </summary>
        static JObject FormatReviewComment(
            ReviewCommentInfo comment,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject output = new JObject();
            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(comment, field, output, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "revisionid":
                        output.Add("revisionid",
                            comment.RevisionId);
                        break;
                    case "reviewid":
                        output.Add("reviewid",
                            comment.ReviewId);
                        break;
                    case "location":
                        output.Add("location",
                            comment.LocationSpec);
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// The parameter is a secured path despite its name. Branch ids are emitted as a JSON
        /// array.
        /// </summary>
        static JObject FormatSecuredPath(
            SecuredPathInfo comment,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject output = new JObject();

            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(comment, field, output, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "path":
                        output.Add("path", comment.Path);
                        break;
                    case "tag":
                        output.Add("tag", comment.Tag);
                        break;
                    case "branches":
                        // Each id in BrIds becomes one array element, in the collection's order.
                        output.Add("branches", new JArray(comment.BrIds));
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// Removed realizations report the removed item, the changeset taken from the directory
        /// revision, and the stored path.
        /// </summary>
        static JObject FormatRemoveRealization(
            RemovedRealizationInfo rm,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject output = new JObject();

            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(rm, field, output, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "itemid":
                        output.Add("itemid", rm.ItemId);
                        break;
                    case "changeset":
                        // The changeset comes from DirRev, the revision of the containing
                        // directory, and not from the realization itself.
                        output.Add("changeset", rm.DirRev.Changeset);
                        break;
                    case "path":
                        output.Add("path", rm.CmPath);
                        break;
                }
            }

            return output;
        }

        /// <summary>
        /// Move realizations report the item, the changeset taken from the destination directory
        /// revision, and both source and destination paths.
        /// </summary>
        static JObject FormatMoveRealization(
            MoveRealizationInfo mv,
            List<string> fields,
            OwnerResolver ownerResolver)
        {
            JObject output = new JObject();

            foreach (string field in fields)
            {
                if (mObjectInRepFieldNames.Contains(field))
                {
                    FillRepObjectFields(mv, field, output, ownerResolver);
                    continue;
                }

                switch (field)
                {
                    case "itemid":
                        output.Add("itemid", mv.ItemId);
                        break;
                    case "changeset":
                        output.Add("changeset", mv.DstDirRev.Changeset);
                        break;
                    case "srcpath":
                        output.Add("srcpath", mv.SrcCmPath);
                        break;
                    case "dstpath":
                        output.Add("dstpath", mv.DstCmPath);
                        break;
                }
            }

            return output;
        }

        /// <summary>
        /// Convenience overload for the single-object formatters, whose output keys carry no
        /// prefix.
        /// </summary>
        static void FillRepObjectFields(
            RepObjectInfo repObj,
            string field,
            JObject result,
            OwnerResolver resolver)
        {
            FillRepObjectFields(repObj, field, string.Empty, result, resolver);
        }

        /// <summary>
        /// Writes one shared repository-object field, prefixing the key with jsonFieldNamePrefix.
        /// With prefix "branch" and field "id", the key becomes "branchid". Any other field name is
        /// ignored, so callers check mObjectInRepFieldNames first.
        /// </summary>
        static void FillRepObjectFields(
            RepObjectInfo repObj,
            string field,
            string jsonFieldNamePrefix,
            JObject result,
            OwnerResolver resolver)
        {
            switch (field)
            {
                case "id":
                    result.Add(jsonFieldNamePrefix + "id", repObj.Id);
                    return;
                case "comment":
                    result.Add(jsonFieldNamePrefix + "comment", repObj.Comment);
                    return;
                case "date":
                    result.Add(jsonFieldNamePrefix + "date", repObj.UtcTimeStamp);
                    return;
                case "owner":
                    // Owners are deferred like every other name lookup. The property is registered
                    // with the resolver before it is added to result, so Resolve can set its value
                    // in place.
                    JProperty ownerProp = new JProperty(jsonFieldNamePrefix + "owner");
                    resolver.AddOwnerToResolve(ownerProp, repObj.Owner);
                    result.Add(ownerProp);
                    return;
                case "guid":
                    result.Add(jsonFieldNamePrefix + "guid", repObj.GUID);
                    return;
            }
        }

        /// <summary>
        /// Fixed four-field summary used for nested link and attribute endpoints. It ignores the
        /// caller's field list and never writes guid.
        /// </summary>
        static JObject FormatRepObject(RepObjectInfo obj, OwnerResolver ownerResolver)
        {
            if (obj == null)
                return null;

            JObject output = new JObject();
            output.Add("id", obj.Id);
            output.Add("date", obj.UtcTimeStamp);
            output.Add("comment", obj.Comment);

            JProperty ownerProp = new JProperty("owner");
            ownerResolver.AddOwnerToResolve(ownerProp, obj.Owner);
            output.Add(ownerProp);

            return output;
        }

        /// <summary>
        /// Builds the default field list for each supported query type. The list order becomes the
        /// JSON property order when the caller passes no fields. Names with no handler in the
        /// matching formatter add nothing.
        /// </summary>
        static Dictionary<EnumQueryObjectType, List<string>> BuildObjectFieldsCache()
        {
            Dictionary<EnumQueryObjectType, List<string>> result = new Dictionary<EnumQueryObjectType, List<string>>();

            // The revision defaults include "path" and "branch", so a default revision query
            // always issues one batched item-path query and one batched branch query.
            result.Add(
                EnumQueryObjectType.Revision,
                new List<string>()
               {
                   "id" ,
                   "date" ,
                   "owner" ,
                   "type" ,
                   "size" ,
                   "changeset" ,
                   "parent" ,
                   "item" ,
                   "itemid" ,
                   "branch" ,
                   "path" ,
                   "hash"
               });

            result.Add(
                EnumQueryObjectType.Branch,
                new List<string>(){
                    "id" ,
                    "comment" ,
                    "date" ,
                    "owner" ,
                    "name" ,
                    "changeset",
                    "guid" });

            result.Add(
                EnumQueryObjectType.Marker,
                new List<string>(){
                    "id" ,
                    "comment" ,
                    "date" ,
                    "owner" ,
                    "name",
                    "changeset" ,
                    "branch",
                    "guid"});

            result.Add(
                EnumQueryObjectType.LinkEntity,
                new List<string>()
                        {
                            "id" ,
                            "comment" ,
                            "date" ,
                            "owner" ,
                            "name",
                            "guid"
                        });

            result.Add(
                EnumQueryObjectType.AttributeEntity,
                new List<string>()
                {
                    "id" ,
                    "comment" ,
                    "date" ,
                    "owner" ,
                    "name",
                    "guid"
                });

            result.Add(
                EnumQueryObjectType.Changeset,
                new List<string>(){
                    "id",
                    "changesetid",
                    "comment" ,
                    "date" ,
                    "owner" ,
                    "branch" ,
                    "parent" ,
                    "guid"});

            result.Add(
                EnumQueryObjectType.Shelve,
                new List<string>(){
                    "id",
                    "shelveid",
                    "comment" ,
                    "date" ,
                    "owner" ,
                    "parent",
                    "guid" });

            result.Add(
                EnumQueryObjectType.User,
                new List<string>(){
                    "name",
                    "code",
                    "group"});

            result.Add(
                EnumQueryObjectType.Link,
                new List<string>(){
                    "id",
                    "comment",
                    "date",
                    "owner",
                    "type",
                    "src",
                    "dst" });

            result.Add(
                EnumQueryObjectType.Merge,
                new List<string>(){
                    "id",
                    "date",
                    "owner",
                    "type",
                    "src",
                    "dst",
                    "base"});
            
            result.Add(
                EnumQueryObjectType.Attribute,
                new List<string>()
                {
                    "id",
                    "comment",
                    "date",
                    "owner",
                    "name",
                    "value",
                    "src"
                });

            result.Add(
                EnumQueryObjectType.RemovedRealization,
                new List<string>()
                {
                    "id",
                    "date",
                    "owner",
                    "itemid",
                    "changeset",
                    "path"
                });

            result.Add(
                EnumQueryObjectType.MoveRealization,
                new List<string>()
                {
                    "id",
                    "date",
                    "owner",
                    "itemid",
                    "changeset",
                    "srcpath",
                    "dstpath"
                });

            result.Add(
                EnumQueryObjectType.ReplicationSource,
                new List<string>()
                {
                    "id",
                    "server",
                    "repository",
                    "guid"
                });

            result.Add(
                EnumQueryObjectType.ReplicationLog,
                new List<string>()
                {
                    "id",
                    "owner",
                    "date",
                    "server",
                    "repository",
                    "package"
                });

            result.Add(
                EnumQueryObjectType.Review,
                new List<string>()
                {
                    "id",
                    "owner",
                    "date",
                    "title",
                    "status",
                    "assignee",
                    "targettype",
                    "target"
                });

            result.Add(
                EnumQueryObjectType.ReviewComment,
                new List<string>()
                {
                    "id",
                    "owner",
                    "date",
                    "comment",
                    "revisionid",
                    "reviewid",
                    "location"
                });

            result.Add(
                EnumQueryObjectType.SecuredPath,
                new List<string>()
                {
                    "id",
                    "owner",
                    "date",
                    "path",
                    "tag",
                    "branches"
                });

            return result;
        }

        /// <summary>
        /// Collects owner placeholders while rows are being formatted and fills them all in with
        /// one SEID name lookup. Each registration creates one entry, keyed by the JProperty that
        /// awaits the name.
        /// </summary>
        internal class OwnerResolver
        {
            /// <summary>
            /// The property is expected to be already added, or about to be added, to an output
            /// object. Resolve writes into that same instance later.
            /// </summary>
            internal void AddOwnerToResolve(JProperty ownerProp, SEID owner)
            {
                mOwnersToResolve.Add(ownerProp, owner);
            }

            /// <summary>
            /// Does nothing when nothing was registered, which avoids creating a name resolver for
            /// queries with no owner fields.
            /// </summary>
            internal void Resolve()
            {
                if (mOwnersToResolve.Count == 0)
                    return;

                SeidNameResolver seidResolver = new SeidNameResolver();
                // All registered SEIDs are sent in one call, duplicates included, and the returned
                // dictionary maps each SEID to a display name.
                Dictionary<SEID, string> owners = seidResolver.ResolveSeidNames(mOwnersToResolve.Values);
                foreach (KeyValuePair<JProperty, SEID> entry in mOwnersToResolve)
                {
                    // A null owner gets an empty string. It is skipped before the lookup, because
                    // a null key would make the dictionary indexer throw.
                    if (entry.Value == null)
                    {
                        entry.Key.Value = string.Empty;
                        continue;
                    }

                    // Every non-null SEID must be present in the returned names, or the indexer
                    // throws KeyNotFoundException and the whole response fails.
                    entry.Key.Value = owners[entry.Value];
                }
            }

            Dictionary<JProperty, SEID> mOwnersToResolve = new Dictionary<JProperty, SEID>();
        }

        /// <summary>
        /// Deferred lookup of branch names for revision rows, scoped to one organisation,
        /// repository and transaction. Placeholders are registered during formatting, and one query
        /// fills them in afterwards.
        /// </summary>
        internal class BranchResolver
        {
            internal BranchResolver(
                uint orgId,
                RepId repId,
                Guid trId)
            {
                mOrgId = orgId;
                mRepId = repId;
                mTrId = trId;
            }

            /// <summary>
            /// The JProperty key receives the branch name later. The branch id is the value looked
            /// up.
            /// </summary>
            internal void AddBranchToResolve(JProperty ownerProp, long branchId)
            {
                mBranchesToResolve.Add(ownerProp, branchId);
            }

            /// <summary>
            /// Returns at once when no branch field was requested, which avoids the data query.
            /// </summary>
            internal void Resolve()
            {
                if (mBranchesToResolve.Count == 0)
                    return;

                Dictionary<long, string> brNames =
                    GetBranchNames(mOrgId, mRepId, mBranchesToResolve.Values, mTrId);

                foreach (KeyValuePair<JProperty, long> entry in mBranchesToResolve)
                {
                    string branchName;
                    // Branches the query did not return get an empty string, so a missing branch
                    // never throws here.
                    if (!brNames.TryGetValue(entry.Value, out branchName))
                    {
                        entry.Key.Value = string.Empty;
                        continue;
                    }

                    entry.Key.Value = branchName;
                }
            }

            /// <summary>
            /// Queries each branch id once and maps the returned branches by Id. A query result
            /// holding the same branch id twice would make the dictionary Add throw.
            /// </summary>
            static Dictionary<long, string> GetBranchNames(
                uint orgId, RepId repId, ICollection<long> brIds, Guid trId)
            {
                // Many revisions share a branch. Removing duplicates first keeps the query to one
                // entry per branch: ids [4, 4, 9] become [4, 9].
                List<long> distinctBrIds = brIds.Distinct().ToList();
                List<BranchInfo> branches =
                    DataQueryFactory.Get().GetBranchInfos(orgId, repId, distinctBrIds, trId);

                Dictionary<long, string> result = new Dictionary<long, string>();
                foreach (BranchInfo branch in branches)
                {
                    result.Add(branch.Id, branch.Name);
                }
                return result;
            }

            Dictionary<JProperty, long> mBranchesToResolve = new Dictionary<JProperty, long>();
            readonly uint mOrgId;
            readonly RepId mRepId;
            readonly Guid mTrId;
        }

        /// <summary>
        /// Deferred lookup of item paths for revision rows, following the same
        /// register-then-Resolve pattern as BranchResolver but for item ids.
        /// </summary>
        internal class ItemPathResolver
        {
            internal ItemPathResolver(
                uint orgId,
                RepId repId,
                Guid trId)
            {
                mOrgId = orgId;
                mRepId = repId;
                mTrId = trId;
            }

            internal void AddItemToResolve(JProperty ownerProp, long itemId)
            {
                mItemsToResolve.Add(ownerProp, itemId);
            }

            internal void Resolve()
            {
                // Skips the query when no revision requested "path".
                if (mItemsToResolve.Count == 0)
                    return;

                Dictionary<long, string> itemPaths = GetLastItemNames(
                    mOrgId, mRepId, mItemsToResolve.Values, mTrId);

                foreach (KeyValuePair<JProperty, long> entry in mItemsToResolve)
                {
                    // Every item id registered must come back in the map built below, or the
                    // indexer throws. The map is built from the very ids registered, so this holds
                    // as long as the query returns one path per id.
                    entry.Key.Value = itemPaths[entry.Value];
                }
            }

            /// <summary>
            /// Relies on GetLastItemNames returning paths in the same order as the ids passed in.
            /// The pairing is by index, not by id.
            /// </summary>
            Dictionary<long, string> GetLastItemNames(
                uint orgId, RepId repId, ICollection<long> itemIds, Guid trId)
            {
                // Duplicates are removed and the list is kept so that index i of the query result
                // lines up with distinctItemIds[i]. Registered ids [7, 3, 7] become [7, 3], and
                // itemPaths[0] belongs to item 7.
                List<long> distinctItemIds = itemIds.Distinct().ToList();
                string[] itemPaths = DataQueryFactory.Get().GetLastItemNames(
                    orgId, repId, distinctItemIds.ToArray(), trId);

                Dictionary<long, string> result = new Dictionary<long, string>();
                // Iterates over the id list, not the returned array. A returned array shorter than
                // the id list would throw IndexOutOfRangeException.
                for (int i = 0; i < distinctItemIds.Count; i++ )
                {
                    result.Add(distinctItemIds[i], itemPaths[i]);
                }
                return result;
            }

            Dictionary<JProperty, long> mItemsToResolve = new Dictionary<JProperty, long>();
            readonly uint mOrgId;
            readonly RepId mRepId;
            readonly Guid mTrId;
        }

        /// <summary>
        /// Formats branches paired with a review into one flat object per pair. Every field name
        /// carries a "branch" or "review" prefix, which selects which half of the pair it reads
        /// from and is kept in the output key.
        /// </summary>
        internal static class FindBranchWithReviewFormatter
        {
            internal static JArray GetJsonOutput(
                IList<BranchWithReview> branchesWithReviews,
                List<string> fields)
            {
                JArray output = new JArray();

                // Default field list when none is given. Every name starts with one of the two
                // prefixes the fill methods route on.
                if (fields == null)
                    fields = new List<string>
                                           {
                                               "branchid",
                                               "branchcomment",
                                               "branchdate",
                                               "branchowner",
                                               "branchname",
                                               "branchchangeset",
                                               "branchguid",
                                               "reviewid",
                                               "reviewstatus",
                                               "reviewtitle",
                                               "reviewowner",
                                               "reviewassignee",
                                               "reviewguid"
                                           };

                // One owner resolver covers branch owners, review owners and review assignees for
                // all pairs, and runs once after the loop.
                OwnerResolver ownerResolver = new OwnerResolver();
                foreach (BranchWithReview brw in branchesWithReviews)
                {
                    output.Add(FormaBranchWithReview(brw, fields, ownerResolver));
                }

                ownerResolver.Resolve();
                return output;
            }

            /// <summary>
            /// Fills the branch half, then the review half, into the same object. Property order is
            /// therefore all requested branch fields, then all review fields, whatever order the
            /// field list interleaves them in.
            /// </summary>
            private static JToken FormaBranchWithReview(
            BranchWithReview brw,
            List<string> fields,
            OwnerResolver ownerResolver)
            {
                JObject output = new JObject();

                FillBranchObjectFields(brw.Branch, fields, ownerResolver, output);
                FillReviewObjectFields(brw.Review, fields, ownerResolver, output);

                return output;
            }

            /// <summary>
            /// Handles only field names beginning with "branch" and skips all others, so review
            /// fields in the same list are left to FillReviewObjectFields.
            /// </summary>
            static void FillBranchObjectFields(
                BranchInfo branch,
                List<string> fields,
                OwnerResolver ownerResolver,
                JObject result)
            {
                string branchPrefix = "branch";
                foreach (string field in fields)
                {
                    if (!field.StartsWith(branchPrefix))
                        continue;

                    // The prefix is stripped to find the underlying field and added back on the
                    // output key. "branchchangeset" becomes "changeset" and is written as
                    // "branchchangeset".
                    string criteriaMainObjField = field.Remove(0, branchPrefix.Length);

                    // Shared names are written through the prefixed overload, so "branchowner"
                    // produces a "branchowner" placeholder registered with the owner resolver.
                    if (mObjectInRepFieldNames.Contains(criteriaMainObjField))
                    {
                        FillRepObjectFields(branch, criteriaMainObjField, branchPrefix, result, ownerResolver);
                        continue;
                    }

                    switch (criteriaMainObjField)
                    {
                        case "name":
                            result.Add(branchPrefix + "name", branch.Name);
                            break;
                        case "changeset":
                            result.Add(branchPrefix + "changeset", branch.Changeset);
                            break;
                    }
                }
            }

            /// <summary>
            /// Handles only names beginning with "review". The review is dereferenced only when
            /// such a field is present.
            /// </summary>
            static void FillReviewObjectFields(
                ReviewInfo review,
                List<string> fields,
                OwnerResolver ownerResolver,
                JObject result)
            {
                string reviewPrefix = "review";
                foreach (string field in fields)
                {
                    if (!field.StartsWith(reviewPrefix))
                        continue;

                    // "reviewid" strips to "id" and is written through the shared path as
                    // "reviewid". "reviewguid" works the same way.
                    string mainObjField = field.Remove(0, reviewPrefix.Length);

                    if (mObjectInRepFieldNames.Contains(mainObjField))
                    {
                        FillRepObjectFields(review, mainObjField, reviewPrefix, result, ownerResolver);
                        continue;
                    }

                    switch (mainObjField)
                    {
                        case "title":
                            result.Add(
                                reviewPrefix + "title",
                                review.Title);
                            break;
                        case "status":
                            result.Add(
                                reviewPrefix + "status",
                                review.StatusId);
                            break;
                        case "targettype":
                            result.Add(
                                reviewPrefix + "targettype",
                                review.TargetType.ToString().ToLower());
                            break;
                        // In this flattened form the target id is requested as "reviewtargetid",
                        // whereas FormatReview calls the same value "target".
                        case "targetid":
                            result.Add(
                                reviewPrefix + "targetid",
                                review.TargetId);
                            break;
                        case "assignee":
                            JProperty assigneeProp = new JProperty(reviewPrefix + "assignee");
                            ownerResolver.AddOwnerToResolve(assigneeProp, review.Assignee);
                            result.Add(assigneeProp);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The field names every repository object supports. Each formatter checks this list first
        /// and sends matches to FillRepObjectFields, and the branch/review formatter checks it
        /// after stripping the prefix.
        /// </summary>
        static readonly List<string> mObjectInRepFieldNames =
            new List<string> { "id", "date", "comment", "owner", "guid" };

        /// <summary>
        /// Built once when the type is first used. The lists are shared by every call that passes
        /// null fields, so they are read and never modified.
        /// </summary>
        static readonly Dictionary<EnumQueryObjectType, List<string>> mObjectFieldsCache =
            BuildObjectFieldsCache();
    }
}
