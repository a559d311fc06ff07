/*
 * Checks the values of parsed query predicates and turns each PredicateValue's QueryValue into the
 * SolvedValue that later query stages use. CheckAttribute covers scalar fields such as numbers,
 * GUIDs, strings, dates, flags, enumerations and servers, none of which need repository access.
 * ResolveAtributteForRepository covers fields that name repository objects or users, and it relies
 * on the nested ISpecGenerator, IObjectSpecResolver and ISeidResolver interfaces that callers
 * supply. Both methods switch on pred.FieldType, and a few cases rewrite that field type on the
 * predicate. A bad value raises a CmException whose arguments are the value, the field name, the
 * whole query text and the expected kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Codice.Client.BaseCommands;
using Codice.Client.Common;

namespace Codice.CM.Common
{
    /// <summary>
    /// Holds no state, so every result goes either into the PredicateValue passed in, into a
    /// changed pred.FieldType, or out as an exception. The interfaces declared at the end are the
    /// only link to spec parsing, object lookup and user lookup.
    /// </summary>
    public static class AttributeChecker
    {
        /// <summary>
        /// Any FieldType not listed in a case falls through without a check, without an exception
        /// and without a SolvedValue. Only the ShelveId case changes the predicate itself.
        /// </summary>
        public static void CheckAttribute(
            Predicate pred, PredicateValue val,
            string stringQuery,
            string customDateFormat,
            IUnityOrgResolver unityOrgResolver)
        {
            switch (pred.FieldType)
            {
                // Integer fields get a type check only. CheckLong leaves SolvedValue unset, so for
                // these fields the boxed long in QueryValue is the value that matters.
                case EnumQueryAttributeType.Id:
                case EnumQueryAttributeType.RevisionSize:
                case EnumQueryAttributeType.RevisionChangeset:
                case EnumQueryAttributeType.RevisionItemId:
                case EnumQueryAttributeType.RevisionShelve:
                case EnumQueryAttributeType.MarkerChangeset:
                case EnumQueryAttributeType.ObjReplicationSourceId:
                case EnumQueryAttributeType.ObjReplicationLogId:
                case EnumQueryAttributeType.MergeSrcChangeset:
                case EnumQueryAttributeType.MergeDstChangeset:
                case EnumQueryAttributeType.ChangesetId:
                case EnumQueryAttributeType.MoveSrcChangeset:
                case EnumQueryAttributeType.MoveDstChangeset:
                case EnumQueryAttributeType.SourceId:
                case EnumQueryAttributeType.ReplicationLogId:
                    CheckLong(pred.FieldName, val, stringQuery);
                    break;
                // The checkout id arrives as text and is stored as a parsed Guid in SolvedValue.
                case EnumQueryAttributeType.RevisionWokspaceCheckoutId:
                    CheckGuid(pred.FieldName, val, stringQuery);
                    break;
                // String fields are type-checked but not trimmed or converted, and SolvedValue
                // stays unset.
                case EnumQueryAttributeType.Comment:
                case EnumQueryAttributeType.AttributeValueCommon:
                case EnumQueryAttributeType.ObjReplicationSourceRepository:
                case EnumQueryAttributeType.MarkerName:
                case EnumQueryAttributeType.BranchName:
                case EnumQueryAttributeType.AttributeEntityName:
                case EnumQueryAttributeType.AttributeEntityValue:
                case EnumQueryAttributeType.AttributeValue:
                case EnumQueryAttributeType.LinkEntityName:
                case EnumQueryAttributeType.UserCode:
                case EnumQueryAttributeType.SourceRepository:
                    CheckString(pred.FieldName, val, stringQuery);
                    break;
                // Each of these fields goes through CheckDate and ends up with a UTC DateTime, or
                // with whatever the date constant translates to, in SolvedValue. The
                // customDateFormat argument matters only for these fields.
                case EnumQueryAttributeType.Date:
                case EnumQueryAttributeType.ObjReplicationSourceDate:
                case EnumQueryAttributeType.BranchChangesets:
                case EnumQueryAttributeType.ReplicationLogDate:
                case EnumQueryAttributeType.ReviewModifiedDate:
                case EnumQueryAttributeType.CommentModifiedDate:
                    CheckDate(pred.FieldName, val, stringQuery, customDateFormat);
                    break;
                // Flag fields accept several yes and no spellings, and each is reduced to the
                // single letter "T" or "F".
                case EnumQueryAttributeType.RevisionReturnParent:
                case EnumQueryAttributeType.RevisionArchived:
                case EnumQueryAttributeType.UserGroup:
                case EnumQueryAttributeType.UserActive:
                case EnumQueryAttributeType.ReplicationLogPackage:
                case EnumQueryAttributeType.BranchHidden:
                case EnumQueryAttributeType.ChangesetOnlyWithRevisions:
                case EnumQueryAttributeType.ChangesetIgnoreHidden:
                case EnumQueryAttributeType.ChangesetReturnParent:
                    CheckBoolean(pred.FieldName, val, stringQuery);
                    break;
                case EnumQueryAttributeType.RevisionType:
                    CheckAndResolveRevisionType(pred.FieldName, val, stringQuery);
                    break;
                case EnumQueryAttributeType.ReviewStatus:
                    CheckAndResolveReviewStatus(pred.FieldName, val, stringQuery);
                    break;
                // With "=", the field type is switched to ChangesetId before the value is checked,
                // and the value is stored negated. For example, shelveid = 5 becomes a ChangesetId
                // predicate with SolvedValue -5. Because the switch comes first, a non-integer
                // value throws after the predicate has already been changed.
                case EnumQueryAttributeType.ShelveId:
                    if (pred.Operator == "=")
                    {
                        pred.FieldType = EnumQueryAttributeType.ChangesetId;
                        CheckAndResolveShelveId(pred.FieldName, val, stringQuery);
                        break;
                    }
                    // Any other operator keeps the ShelveId field type and only checks that the
                    // value is an integer, without negating it.
                    CheckLong(pred.FieldName, val, stringQuery);
                    break;
                case EnumQueryAttributeType.ReviewTargetType:
                    CheckAndResolveReviewTargetType(pred.FieldName, val, stringQuery);
                    break;
                case EnumQueryAttributeType.ReviewMergeRequestStatus:
                    CheckAndResolveMergeRequestStatus(pred.FieldName, val, stringQuery);
                    break;
                case EnumQueryAttributeType.CommentType:
                    CheckAndResolveReviewCommentType(pred.FieldName, val, stringQuery);
                    break;
                // Both server fields pass the text to ResolveServer.FromUserInput along with the
                // organization resolver, and store whatever it returns.
                case EnumQueryAttributeType.ObjReplicationSourceServer:
                case EnumQueryAttributeType.SourceServer:
                    CheckAndResolveServer(
                        pred.FieldName,
                        val,
                        stringQuery,
                        unityOrgResolver);
                    break;
            }
        }

        /// <summary>
        /// Handles the fields whose values must be looked up in a repository or user directory.
        /// Field types that no case lists are left unchecked and unresolved, just as in
        /// CheckAttribute.
        /// </summary>
        public static void ResolveAtributteForRepository(
            Predicate pred, PredicateValue val,
            string stringQuery,
            ISpecGenerator specGen,
            IObjectSpecResolver specResolver,
            ISeidResolver seidNameResolver,
            IUnityOrgResolver unityOrgResolver)
        {
            switch (pred.FieldType)
            {
                // For branch-valued fields, an integer passes through unchanged. Text is parsed as
                // a branch spec and looked up, and a branch that cannot be found is stored as -2.
                case EnumQueryAttributeType.RevisionBranch:
                case EnumQueryAttributeType.MarkerBranch:
                case EnumQueryAttributeType.BranchParent:
                case EnumQueryAttributeType.MergeSrcBranch:
                case EnumQueryAttributeType.MergeDstBranch:
                case EnumQueryAttributeType.ChangesetBranch:
                case EnumQueryAttributeType.MoveSrcBranch:
                case EnumQueryAttributeType.MoveDstBranch:
                case EnumQueryAttributeType.ReplicationLogBranch:
                case EnumQueryAttributeType.ReviewMergeDestinationBranch:
                    CheckAndResolveBranch(
                        pred.FieldName, val, stringQuery,
                        specGen, specResolver, unityOrgResolver);
                    break;
                // A review target must name a branch or a changeset. A changeset resolves to its
                // number, not to its object id.
                case EnumQueryAttributeType.ReviewTarget:
                    CheckAndResolveReviewTargetObjectSpec(
                        pred.FieldName, val, stringQuery,
                        specGen, specResolver, unityOrgResolver);
                    break;
                // Revision-valued fields follow the branch pattern: integers pass through, and a
                // revision spec that does not resolve is stored as -2.
                case EnumQueryAttributeType.RevisionParent:
                case EnumQueryAttributeType.MergeSrcRev:
                case EnumQueryAttributeType.MergeDstRev:
                case EnumQueryAttributeType.MoveSrcDirRev:
                case EnumQueryAttributeType.MoveDstDirRev:
                    CheckAndResolveRevision(
                        pred.FieldName, val, stringQuery,
                        specGen, specResolver, unityOrgResolver);
                    break;
                case EnumQueryAttributeType.RevisionItem:
                    CheckAndResolveItem(
                        pred.FieldName, val, stringQuery,
                        specGen, specResolver, unityOrgResolver);
                    break;
                case EnumQueryAttributeType.LinkType:
                    CheckAndResolveLink(
                        pred.FieldName, val, stringQuery,
                        specGen, specResolver, unityOrgResolver);
                    break;
                case EnumQueryAttributeType.AttributeTypeCommon:
                case EnumQueryAttributeType.AttributeType:
                    CheckAndResolveAttribute(
                        pred.FieldName, val, stringQuery,
                        specGen, specResolver, unityOrgResolver);
                    break;
                case EnumQueryAttributeType.AttributeEntitySource:
                case EnumQueryAttributeType.AttributeSrcObj:
                case EnumQueryAttributeType.LinkEntitySource:
                case EnumQueryAttributeType.LinkEntityDestination:
                case EnumQueryAttributeType.LinkSrcObj:
                case EnumQueryAttributeType.LinkDstObj:
                    CheckAndResolveObjectSpec(
                        pred.FieldName, val, stringQuery,
                        specGen, specResolver, unityOrgResolver);
                    break;
                // Owner-style fields resolve a user name, or the word ME, into the user's SEID
                // data.
                case EnumQueryAttributeType.Owner:
                case EnumQueryAttributeType.ReviewAssignee:
                case EnumQueryAttributeType.ReplicationLogOwner:
                    CheckAndResolveOwner(
                        pred.FieldName, val, stringQuery,
                        seidNameResolver);
                    break;
                // UserName predicates are turned into UserCode predicates, so later stages compare
                // against the resolved SEID data instead of the name. This rewrite happens before
                // resolution, so it stays in place even if the user lookup throws.
                case EnumQueryAttributeType.UserName:
                    pred.FieldType = EnumQueryAttributeType.UserCode;
                    CheckAndResolveOwner(
                        pred.FieldName, val, stringQuery,
                        seidNameResolver);
                    break;
            }
        }

        public static void CheckCommentLine(
            Predicate pred, PredicateValue val, string stringQuery)
        {
            if (pred.isBetween())
            {
                throw new CmClientException("COMMENT_LINE_OPERATOR_NOT_SUPPORTED", new object[] { "between" });
            }

            if (pred.Operator != "=" && pred.Operator != "!=")
            {
                throw new CmClientException("COMMENT_LINE_OPERATOR_NOT_SUPPORTED", new object[] { pred.Operator });
            }

            CheckLong(pred.FieldName, val, stringQuery);

            // This cast is safe only because CheckLong has already thrown for anything that is not
            // a boxed long.
            if ((long)val.QueryValue < 1)
            {
                throw new CmClientException("COMMENT_LINE_MUST_BE_POSITIVE", new object[] { val.QueryValue });
            }
        }

        /// <summary>
        /// Accepts only a boxed long, so a boxed int or a numeric string fails here. It performs
        /// validation only and never writes SolvedValue.
        /// </summary>
        static void CheckLong(string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is long))
            {
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG",
                    new object[] { val.QueryValue, name, stringQuery, "integer" });
            }
        }

        /// <summary>
        /// Type check only. An empty string passes, and SolvedValue is not set.
        /// </summary>
        static void CheckString(string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG",
                    new object[] { val.QueryValue, name, stringQuery, "string" });
            }
        }

        /// <summary>
        /// Has two failure paths with the same error and the same "guid" label: a value that is not
        /// a string, and text the Guid constructor rejects, such as "abc". Catching Exception turns
        /// every kind of constructor failure into that one CmException.
        /// </summary>
        static void CheckGuid(string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG",
                    new object[] { val.QueryValue, name, stringQuery, "guid" });
            }

            try
            {
                val.SolvedValue = new Guid((string)val.QueryValue);
            }
            catch (Exception)
            {
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG",
                    new object[] { val.QueryValue, name, stringQuery, "guid" });
            }
        }

        /// <summary>
        /// Resolves a date in three steps. A recognized date constant is translated by
        /// DateConstants. Otherwise the text is parsed with DateTime.Parse under the current
        /// culture when no custom format is given, or with ParseExact under the invariant culture
        /// when one is. A parsed result is then converted to UTC. Only FormatException is wrapped,
        /// with the original kept as the inner exception.
        /// </summary>
        static void CheckDate(
            string name,
            PredicateValue val,
            string stringQuery,
            string customDateFormat)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG",
                    new object[] { val.QueryValue, name, stringQuery, "date" });
            }

            try
            {
                if (DateConstants.IsDateConstant((string)val.QueryValue))
                {
                    val.SolvedValue = DateConstants.TranlateDateConstant((string)val.QueryValue);
                    // Returning here means a translated date constant is stored as DateConstants
                    // produced it and skips the ToUniversalTime step below.
                    return;
                }

                DateTime result;
                // An empty custom format counts as no format, which keeps an empty pattern from
                // ever reaching ParseExact.
                if (string.IsNullOrEmpty(customDateFormat))
                {
                    result = DateTime.Parse((string)val.QueryValue);
                }
                else
                {
                    result = DateTime.ParseExact((string)val.QueryValue,
                        customDateFormat, CultureInfo.InvariantCulture);
                }

                // ToUniversalTime treats a result whose Kind is Unspecified as local time. So text
                // without an offset is read in the machine's time zone before it is converted.
                val.SolvedValue = result.ToUniversalTime();
            }
            catch (FormatException e)
            {
                throw new CmException(e,
                    "FIND_ATTR_TYPE_WRONG",
                    new object[] { val.QueryValue, name, stringQuery, "date" });
            }
        }

        /// <summary>
        /// Matching ignores case under the invariant culture but does not trim. " yes" with a
        /// leading space is rejected, while "YES" and "y" give "T". The wrong-type error labels the
        /// expected kind "string", and the wrong-value error lists "true, false" even though more
        /// spellings are accepted.
        /// </summary>
        static void CheckBoolean(string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG",
                    new object[] { val.QueryValue, name, stringQuery, "string" });
            }

            string lower = ((string)val.QueryValue).ToLowerInvariant();

            if (lower == "t" || lower == "true" || lower == "y" || lower == "yes")
            {
                val.SolvedValue = "T";
                return;
            }

            if (lower == "f" || lower == "false" || lower == "n" || lower == "no")
            {
                val.SolvedValue = "F";
                return;
            }

            throw new CmException(
                "FIND_ATTR_TYPE_WRONG_VALUE",
                new object[] { val.QueryValue, name, stringQuery, "true, false" });
        }

        /// <summary>
        /// Negates the shelve number, so 7 is stored as -7. The cast is safe only because CheckLong
        /// runs first.
        /// </summary>
        static void CheckAndResolveShelveId(
            string name, PredicateValue val, string stringQuery)
        {
            CheckLong(name, val, stringQuery);
            val.SolvedValue = -(long)val.QueryValue;
        }

        /// <summary>
        /// CheckAndResolveObject handles integers and rejects other types. Past that point
        /// QueryValue is known to be a string. A null spec from the generator means the text is
        /// malformed and gives INCORRECTSPEC. A lookup result of -1 is stored as -2, while any
        /// other id is stored unchanged.
        /// </summary>
        static void CheckAndResolveBranch(
            string name, PredicateValue val, string stringQuery,
            ISpecGenerator specGen, IObjectSpecResolver specResolver, IUnityOrgResolver unityOrgResolver)
        {
            if (CheckAndResolveObject(name, val, stringQuery))
                return;

            string strSpec = (string)val.QueryValue;

            BranchSpec spec = specGen.GenBranchSpec(strSpec, unityOrgResolver);

            if (spec == null)
                throw new CmException("INCORRECTSPEC", new object[] { strSpec });

            long objectId = specResolver.GetObjectId(spec);
            val.SolvedValue = objectId != -1 ? objectId : -2;
        }

        /// <summary>
        /// Same flow as the branch resolver, except that the id from GetObjectId is stored as
        /// returned, including -1, with no remapping.
        /// </summary>
        static void CheckAndResolveLink(
            string name, PredicateValue val, string stringQuery,
            ISpecGenerator specGen, IObjectSpecResolver specResolver, IUnityOrgResolver unityOrgResolver)
        {
            if (CheckAndResolveObject(name, val, stringQuery))
                return;

            string strSpec = (string)val.QueryValue;

            LinkEntitySpec spec = specGen.GenLinkEntitySpec(strSpec, unityOrgResolver);

            if (spec == null)
                throw new CmException("INCORRECTSPEC", new object[] { strSpec });

            val.SolvedValue = specResolver.GetObjectId(spec);
        }

        /// <summary>
        /// Attribute specs follow the link pattern: a null spec throws INCORRECTSPEC, and the
        /// lookup result is stored as returned.
        /// </summary>
        static void CheckAndResolveAttribute(
            string name, PredicateValue val, string stringQuery,
            ISpecGenerator specGen, IObjectSpecResolver specResolver, IUnityOrgResolver unityOrgResolver)
        {
            if (CheckAndResolveObject(name, val, stringQuery))
                return;

            string strSpec = (string)val.QueryValue;

            AttributeSpec spec = specGen.GenAttributeSpec(strSpec, unityOrgResolver);

            if (spec == null)
                throw new CmException("INCORRECTSPEC", new object[] { strSpec });

            val.SolvedValue = specResolver.GetObjectId(spec);
        }

        /// <summary>
        /// Uses the generic GetObjectSpec, and accepts only a RepObjectSpec or a subclass of it. A
        /// null spec also fails the is test, so it gives INCORRECTSPEC as well. The resolved id is
        /// stored without remapping.
        /// </summary>
        static void CheckAndResolveObjectSpec(
            string name, PredicateValue val, string stringQuery,
            ISpecGenerator specGen, IObjectSpecResolver specResolver, IUnityOrgResolver unityOrgResolver)
        {
            if (CheckAndResolveObject(name, val, stringQuery))
                return;

            ObjectSpec spec = specGen.GetObjectSpec((string)val.QueryValue, unityOrgResolver);

            if (!(spec is RepObjectSpec))
                throw new CmException("INCORRECTSPEC", new object[] { val.QueryValue });

            val.SolvedValue = specResolver.GetObjectId(spec);
        }

        /// <summary>
        /// Only changeset or branch specs are accepted, and null or any other spec kind reports the
        /// two accepted forms. A -1 lookup is an error here, SOT_SPEC_DOES_NOT_EXIST, rather than a
        /// stored sentinel. For a changeset, csNumber is stored instead of the object id. A numeric
        /// QueryValue skips all of this and is stored as it is.
        /// </summary>
        static void CheckAndResolveReviewTargetObjectSpec(
            string name, PredicateValue val, string stringQuery,
            ISpecGenerator specGen, IObjectSpecResolver specResolver, IUnityOrgResolver unityOrgResolver)
        {
            if (CheckAndResolveObject(name, val, stringQuery))
                return;

            ObjectSpec spec = specGen.GetObjectSpec((string)val.QueryValue, unityOrgResolver);

            if (!(spec is ChangesetSpec) && !(spec is BranchSpec))
                throw new CmException("FIND_ATTR_TYPE_WRONG_VALUE", new object[] {
                    val.QueryValue, name, stringQuery, "<branch spec>, <changeset spec>" });

            long objectId = specResolver.GetObjectId(spec);

            if (objectId == -1)
                throw new CmException("SOT_SPEC_DOES_NOT_EXIST",
                new object[] { val.QueryValue });

            if (spec is ChangesetSpec)
                val.SolvedValue = (spec as ChangesetSpec).csNumber;
            else
                val.SolvedValue = objectId;
        }

        static void CheckAndResolveRevision(
            string name, PredicateValue val, string stringQuery,
            ISpecGenerator specGen, IObjectSpecResolver specResolver, IUnityOrgResolver unityOrgResolver)
        {
            if (CheckAndResolveObject(name, val, stringQuery))
                return;

            string strSpec = (string)val.QueryValue;

            BaseRevSpec spec = specGen.GenRevSpec(strSpec, unityOrgResolver);

            if (spec == null)
                throw new CmException("INCORRECTSPEC", new object[] { strSpec });

            long objectId = specResolver.GetObjectId(spec);
            val.SolvedValue = objectId != -1 ? objectId : -2;
        }

        static void CheckAndResolveItem(
            string name, PredicateValue val, string stringQuery,
            ISpecGenerator specGen, IObjectSpecResolver specResolver, IUnityOrgResolver unityOrgResolver)
        {
            if (CheckAndResolveObject(name, val, stringQuery))
                return;

            string strSpec = (string)val.QueryValue;

            ItemSpec spec = specGen.GenItemSpec(strSpec, unityOrgResolver);

            if (spec == null)
                throw new CmException("INCORRECTSPEC", new object[] { strSpec });

            val.SolvedValue = specResolver.GetObjectId(spec);
        }

        /// <summary>
        /// Shared first step of every spec resolver. It throws unless the value is a string or a
        /// long. For a long, it copies the value into SolvedValue and returns true, so the caller
        /// stops there. A false result guarantees a string, which makes the callers' string casts
        /// safe.
        /// </summary>
        static bool CheckAndResolveObject(string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string) && !(val.QueryValue is long))
                throw new CmException("FIND_ATTR_TYPE_WRONG", new object[] {
                val.QueryValue, name, stringQuery, "string or integer" });

            if (val.QueryValue is long)
            {
                val.SolvedValue = val.QueryValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps "bin" to 2, "txt" to 1 and "dir" to 0, ignoring case but not surrounding spaces.
        /// Any other text lists these three names in the error.
        /// </summary>
        static void CheckAndResolveRevisionType(
            string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG",
                    new object[] { val.QueryValue, name, stringQuery, "string" });
            }

            switch (((string)val.QueryValue).ToLowerInvariant())
            {
                case "bin":
                    val.SolvedValue = 2;
                    break;
                case "txt":
                    val.SolvedValue = 1;
                    break;
                case "dir":
                    val.SolvedValue = 0;
                    break;
                default:
                    throw new CmException(
                        "FIND_ATTR_TYPE_WRONG_VALUE",
                        new object[] { val.QueryValue, name, stringQuery, "bin, txt, dir" });
            }
        }

        /// <summary>
        /// The word ME in any letter case asks the resolver for the current user. Any other text is
        /// looked up as a user name, so a user whose name is ME in any casing always resolves to
        /// the caller here. A null SEID from either call means no such user. SolvedValue receives
        /// seid.Data.
        /// </summary>
        static void CheckAndResolveOwner(
            string name, PredicateValue val, string stringQuery, ISeidResolver seidNameResolver)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG",
                    new object[] { val.QueryValue, name, stringQuery, "string" });
            }

            string owner = (string)val.QueryValue;

            SEID seid = owner.Equals("ME", StringComparison.InvariantCultureIgnoreCase)
                ? seidNameResolver.GetCurrentUser() : seidNameResolver.GetSEIDFromName(owner);

            if (seid == null)
                throw new CmException("NO_SUCH_USER", new object[] { owner });

            val.SolvedValue = seid.Data;
        }

        /// <summary>
        /// Maps "branch" to 1 and "changeset" to 15, ignoring case. Any other text fails with the
        /// two accepted names listed.
        /// </summary>
        static void CheckAndResolveReviewTargetType(
            string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG",
                    new object[] { val.QueryValue, name, stringQuery, "string" });
            }

            switch (((string)val.QueryValue).ToLowerInvariant())
            {
                case "branch":
                    val.SolvedValue = 1;
                    break;
                case "changeset":
                    val.SolvedValue = 15;
                    break;
                default:
                    throw new CmException(
                        "FIND_ATTR_TYPE_WRONG_VALUE",
                        new object[] { val.QueryValue, name, stringQuery, "branch, changeset" });
            }
        }

        /// <summary>
        /// A boxed int is accepted as it is, with no range check and no SolvedValue set. Any value
        /// that is neither int nor string also returns silently. Strings are trimmed and then
        /// tested against statuses 0, 1 and 2 in order. For example, " 1 " becomes "1", fails the
        /// status 0 test and matches status 1, so SolvedValue is 1.
        /// </summary>
        static void CheckAndResolveReviewStatus(
            string name, PredicateValue val, string stringQuery)
        {
            if (val.QueryValue is int)
                return;

            if (!(val.QueryValue is string))
                return;

            string queryValue = ((string)val.QueryValue).Trim();

            // Each status is matched against both its localized name and its English name, so a
            // query written in English works under any UI language.
            string statusUnderReview =
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ReviewStatusUnderReview);
            string statusReviewed =
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ReviewStatusReviewed);
            string statusReworkRequired =
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ReviewStatusReworkRequired);

            string statusUnderReviewEnglish = CodeReviewStatusNames.GetName(CodeReviewStatus.UnderReview);
            string statusReviewedEnglish = CodeReviewStatusNames.GetName(CodeReviewStatus.Reviewed);
            string statusReworkRequiredEnglish = CodeReviewStatusNames.GetName(CodeReviewStatus.ReworkRequired);

            if (MatchReviewStatus(queryValue, statusUnderReview, statusUnderReviewEnglish, 0))
            {
                val.SolvedValue = 0;
                return;
            }

            if (MatchReviewStatus(queryValue, statusReviewed, statusReviewedEnglish, 1))
            {
                val.SolvedValue = 1;
                return;
            }

            if (MatchReviewStatus(queryValue, statusReworkRequired, statusReworkRequiredEnglish, 2))
            {
                val.SolvedValue = 2;
                return;
            }

            // The error text lists the localized names, adds any English names that differ from
            // them, and appends the accepted digits.
            throw new CmException(
                "FIND_ATTR_TYPE_WRONG_VALUE",
                new object[] { val.QueryValue, name, stringQuery,
                    string.Format("{0} (or 0, 1, 2)", JoinStatusNames(
                        new[] { statusUnderReview, statusReviewed, statusReworkRequired },
                        new[] { statusUnderReviewEnglish, statusReviewedEnglish, statusReworkRequiredEnglish })) });
        }

        /// <summary>
        /// Uses the same pattern as the review status resolver, with five statuses numbered 0 to 4
        /// and tested in that order. An int or a non-string value returns without an error and
        /// without a SolvedValue.
        /// </summary>
        static void CheckAndResolveMergeRequestStatus(
            string name, PredicateValue val, string stringQuery)
        {
            if (val.QueryValue is int)
                return;

            if (!(val.QueryValue is string))
                return;

            string queryValue = ((string)val.QueryValue).Trim();

            string statusNone =
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeRequestStatusNone);
            string statusDraft =
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeRequestStatusDraft);
            string statusClosed =
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeRequestStatusClosed);
            string statusOpen =
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeRequestStatusOpen);
            string statusMerged =
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeRequestStatusMerged);

            string statusNoneEnglish = MergeRequestStatusNames.GetName(MergeRequestStatus.None);
            string statusDraftEnglish = MergeRequestStatusNames.GetName(MergeRequestStatus.Draft);
            string statusClosedEnglish = MergeRequestStatusNames.GetName(MergeRequestStatus.Closed);
            string statusOpenEnglish = MergeRequestStatusNames.GetName(MergeRequestStatus.Open);
            string statusMergedEnglish = MergeRequestStatusNames.GetName(MergeRequestStatus.Merged);

            if (MatchReviewStatus(queryValue, statusNone, statusNoneEnglish, 0))
            {
                val.SolvedValue = 0;
                return;
            }

            if (MatchReviewStatus(queryValue, statusDraft, statusDraftEnglish, 1))
            {
                val.SolvedValue = 1;
                return;
            }

            if (MatchReviewStatus(queryValue, statusClosed, statusClosedEnglish, 2))
            {
                val.SolvedValue = 2;
                return;
            }

            if (MatchReviewStatus(queryValue, statusOpen, statusOpenEnglish, 3))
            {
                val.SolvedValue = 3;
                return;
            }

            if (MatchReviewStatus(queryValue, statusMerged, statusMergedEnglish, 4))
            {
                val.SolvedValue = 4;
                return;
            }

            throw new CmException("FIND_ATTR_TYPE_WRONG_VALUE", new object[] {
                val.QueryValue, name, stringQuery,
                string.Format("{0} (or 0, 1, 2, 3, 4)", JoinStatusNames(
                    new[] { statusNone, statusDraft, statusClosed, statusOpen, statusMerged },
                    new[] { statusNoneEnglish, statusDraftEnglish, statusClosedEnglish,
                        statusOpenEnglish, statusMergedEnglish })) });
        }

        /// <summary>
        /// Parses the text as a CodeReviewCommentType, ignoring case, and stores the enum's integer
        /// value. Because Enum.Parse is used, a numeric string such as "1" parses too, whether or
        /// not a member has that value. On failure, the error lists every member name.
        /// </summary>
        static void CheckAndResolveReviewCommentType(
            string name, PredicateValue val, string stringQuery)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG",
                    new object[] { val.QueryValue, name, stringQuery, "string" });
            }

            CodeReviewCommentType type;

            if (TryParseCodeReviewCommentType((string)val.QueryValue, true, out type))
            {
                val.SolvedValue = (int)type;
                return;
            }

            StringBuilder availableValues = new StringBuilder();
            // The loop variable is byte, and unboxing each enum value into it requires the enum's
            // underlying type to be byte. Any other underlying type would throw
            // InvalidCastException at this point.
            foreach (byte commentType in Enum.GetValues(typeof(CodeReviewCommentType)))
            {
                availableValues.AppendFormat("{0}, ", (CodeReviewCommentType)commentType);
            }
            // Removes the trailing ", " left by the last AppendFormat. This relies on the enum
            // having at least one member, since an empty builder would give a negative start
            // index.
            availableValues.Remove(availableValues.Length - 2, 2);

            throw new CmException("FIND_ATTR_TYPE_WRONG_VALUE", new object[] {
                val.QueryValue, name, stringQuery, availableValues });
        }

        /// <summary>
        /// Requires text, and leaves every interpretation of it, including any failure, to
        /// ResolveServer.FromUserInput.
        /// </summary>
        static void CheckAndResolveServer(
            string name, PredicateValue val, string stringQuery, IUnityOrgResolver unityOrgResolver)
        {
            if (!(val.QueryValue is string))
            {
                throw new CmException(
                    "FIND_ATTR_TYPE_WRONG",
                    new object[] { val.QueryValue, name, stringQuery, "string" });
            }

            val.SolvedValue = ResolveServer.FromUserInput((string)val.QueryValue, unityOrgResolver);
        }

        /// <summary>
        /// Wraps Enum.Parse so that any exception, for example for an unknown name or empty text,
        /// becomes false. The out value is then the Comment member, which callers must ignore when
        /// the result is false.
        /// </summary>
        static bool TryParseCodeReviewCommentType(
            string queryValue, bool ignoreCase, out CodeReviewCommentType type)
        {
            type = CodeReviewCommentType.Comment;

            try
            {
                type = (CodeReviewCommentType)Enum.Parse(
                    typeof(CodeReviewCommentType), queryValue, ignoreCase);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The digit test uses ordinal equality against statusNumber.ToString(), so "2" matches
        /// status 2 but "02" and "+2" do not. The two name tests ignore case under the invariant
        /// culture, and the first test to pass decides the result.
        /// </summary>
        static bool MatchReviewStatus(
            string userStatusString, string localizedStatusString, string englishStatusString, int statusNumber)
        {
            return userStatusString.Equals(statusNumber.ToString()) ||
                string.Compare(userStatusString, localizedStatusString, StringComparison.InvariantCultureIgnoreCase) == 0 ||
                string.Compare(userStatusString, englishStatusString, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// Starts with the localized names in order, then adds each English name only if no name
        /// already in the list equals it ignoring case. With an English UI, three statuses give "a,
        /// b, c". With a different UI language, six names are listed.
        /// </summary>
        static string JoinStatusNames(string[] localizedNames, string[] englishNames)
        {
            var names = new List<string>(localizedNames);

            foreach (string englishName in englishNames)
            {
                if (!names.Exists(name => string.Compare(
                    name, englishName, StringComparison.InvariantCultureIgnoreCase) == 0))
                    names.Add(englishName);
            }

            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// GetObjectId returning -1 is read as not found by the branch, revision and review-target
        /// resolvers. The link, attribute, item and generic object resolvers store it as returned.
        /// </summary>
        public interface IObjectSpecResolver
        {
            long GetObjectId(ObjectSpec spec);
        }

        /// <summary>
        /// Either method returning null is reported as NO_SUCH_USER. The SEID's Data becomes the
        /// resolved value.
        /// </summary>
        public interface ISeidResolver
        {
            SEID GetCurrentUser();
            SEID GetSEIDFromName(string userName);
        }

        /// <summary>
        /// A null from any Gen method is treated as a malformed spec and gives INCORRECTSPEC. The
        /// result of GetObjectSpec is type-tested instead, so null fails that test. Each method
        /// receives the organization resolver that the caller passed to
        /// ResolveAtributteForRepository.
        /// </summary>
        public interface ISpecGenerator
        {
            BranchSpec GenBranchSpec(string spec, IUnityOrgResolver unityOrgResolver);
            LinkEntitySpec GenLinkEntitySpec(string spec, IUnityOrgResolver unityOrgResolver);
            AttributeSpec GenAttributeSpec(string spec, IUnityOrgResolver unityOrgResolver);
            ObjectSpec GetObjectSpec(string spec, IUnityOrgResolver unityOrgResolver);
            BaseRevSpec GenRevSpec(string spec, IUnityOrgResolver unityOrgResolver);
            ItemSpec GenItemSpec(string spec, IUnityOrgResolver unityOrgResolver);
        }
    }
}
