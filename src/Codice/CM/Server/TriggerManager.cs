/*
 * Builds and runs server-side triggers for repository events: creating and removing branches,
 * labels, attributes, changesets and repositories, renaming branches, setting attribute values,
 * editing and commenting on code reviews, replication reads and writes, adding items, check-ins,
 * security exceptions and merges. Each entry method queries the triggers for its trigger type,
 * phase and repository type and returns at once when there are none. Otherwise it fills a
 * TriggerExecutionBlock with standard variables, event variables and input lines, builds a
 * HumanReadableMessage, and hands both to ExecuteServerSideTriggers. That method passes them to
 * TriggerRunner with a timeout, a run mode and a lazily created shared web trigger client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server.Net;
using Codice.CM.Server.Triggers;
using Codice.CM.Triggers;
using Codice.LogWrapper;

using SecurityFactory = SecurityManager.SecurityFactory;

namespace Codice.CM.Server
{
    internal class TriggerManager
    {
        /// <summary>
        /// These prefixes mark the source object in strings built by GetAttributeSourceInfo.
        /// GetObjectInfoFromAttribute strips the same prefixes to sort objects into changeset,
        /// branch and label fields, so both sides must keep using these constants.
        /// </summary>
        private const string branchPrefix = "br:";
        private const string csetPrefix = "cs:";
        private const string labelPrefix = "lb:";
        /// <summary>
        /// Shared web trigger client, created on first use by GetOrCreateWebTriggerClient. The
        /// field is volatile so that the unlocked first read sees an instance that was fully
        /// written under mSyncLock.
        /// </summary>
        private static volatile IGetWebTriggerClient mGetWebTriggerClient;
        /// <summary>
        /// A single adapter instance is shared by every merge trigger run. It holds no state of its
        /// own and only forwards to the data query factories and server settings, so sharing it
        /// across threads needs no locking.
        /// </summary>
        private static MergeContributorExtendedInfo mMergeContributorExtendedInfo =
            new MergeContributorExtendedInfo();
        /// <summary>
        /// Guards the creation and the test-time disposal of mGetWebTriggerClient.
        /// </summary>
        private static readonly object mSyncLock = new object();

        /// <summary>
        /// Fires branch-creation triggers. BranchInfo.Name is treated as a full path in the after
        /// phase and as the bare child name in the before phase, so both branch variables come from
        /// GetBranchNamesFromBranchInfo rather than straight from the BranchInfo.
        /// </summary>
        internal static void RunCreateBranchTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            BranchInfo brInfo,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.mkbranch, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, brInfo.RepId));

            // This early exit keeps events with no configured trigger cheap: no repository lookup,
            // name resolution or message building happens for them.
            if (!HasAnyTrigger(triggers))
                return;

            // GetRepositoryInfo throws REP_NOT_FOUND for a missing repository, so repInfo is never
            // null below.
            RepositoryInfo repInfo = GetRepositoryInfo(orgId, brInfo.RepId);

            string branchName;
            string fullBranchName;
            // The transaction id is needed only in the before phase, where the parent branch is
            // read inside the same transaction.
            GetBranchNamesFromBranchInfo(orgId, brInfo, eventtype, trId, out branchName, out fullBranchName);

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            // The first constructor argument names the object the event is about; for branch
            // creation that is the full branch path.
            TriggerExecutionBlock block = new TriggerExecutionBlock(
                fullBranchName, projectGuid, repInfo.Name, repInfo.GUID);

            // This call must follow the constructor, because AddStandardVariableBlock reads the
            // block's repository name and GUIDs to fill the repository and project variables.
            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            block.Variables.Add("PLASTIC_COMMENT", brInfo.Comment);
            block.Variables.Add("PLASTIC_BRANCH_NAME", branchName);
            block.Variables.Add("PLASTIC_FULL_BRANCH_NAME", fullBranchName);

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForCreateBranch(
                eventtype, brInfo, repInfo.Name,
                ServerSettings.Get().GetFullServerForOrganization(orgId),
                userName);

            ExecuteServerSideTriggers(eventtype, triggers, block, humanReadableMessage, methodCall);
        }

        private static void GetBranchNamesFromBranchInfo(
            uint orgId, BranchInfo branchInfo, EnumTriggerEventType eventtype, Guid trId, out string branchName, out string fullBranchName)
        {
            // After the event, the stored name is already the full path. For example, /main/task42
            // gives branchName task42 and fullBranchName /main/task42.
            if (eventtype == EnumTriggerEventType.after)
            {
                // BranchInfo->Name ex: /BrParent/BrChild
                branchName = GetChildBranchNameFromFullBranchName(branchInfo.Name);
                fullBranchName = branchInfo.Name;
                return;
            }

            // EnumTriggerEventType.before
            branchName = branchInfo.Name;
            // Before the event, Name is only the child part, so the parent is read by id within
            // transaction trId. A parent /main and the name task42 give /main/task42; a missing
            // parent gives /task42.
            BranchInfo brParentInfo = BranchHandler.DoGetBranchInfo(
                orgId, branchInfo.RepId, branchInfo.ParentBranch, trId);
            fullBranchName = $"{(brParentInfo != null ? brParentInfo.Name : "")}/{branchInfo.Name}";
        }

        /// <summary>
        /// Fires label-creation triggers. Besides the label's name and comment, it exposes the
        /// number and owner of the labelled changeset.
        /// </summary>
        internal static void RunCreateMarkerTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            MarkerInfo mkInfo,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.mklabel, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, mkInfo.RepId));

            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, mkInfo.RepId);

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                mkInfo.Name, projectGuid, repInfo.Name, repInfo.GUID);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            block.Variables.Add("PLASTIC_LABEL_NAME", mkInfo.Name);
            block.Variables.Add("PLASTIC_COMMENT", mkInfo.Comment);

            // The label stores a changeset number; FindChangesetByNumber turns it into the full
            // ChangesetInfo used for the number and owner variables and for the message.
            ChangesetInfo chsetInfo = DataQueryFactory.Get().FindChangesetByNumber(
                orgId, mkInfo.RepId, mkInfo.Changeset, trId);

            block.Variables.Add("PLASTIC_CHANGESET_NUMBER", chsetInfo.ChangesetId.ToString());
            block.Variables.Add(
                "PLASTIC_CHANGESET_OWNER",
                SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(chsetInfo.Owner));

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForCreateMarker(
                eventtype, mkInfo, repInfo.Name, chsetInfo,
                ServerSettings.Get().GetFullServerForOrganization(orgId),
                userName);

            ExecuteServerSideTriggers(eventtype, triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Attribute-creation triggers take no transaction id. On top of the standard variables,
        /// the block carries only the attribute name and comment.
        /// </summary>
        internal static void RunCreateAttributeTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            AttributeInfo attInfo,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.mkatt, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, attInfo.RepId));

            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, attInfo.RepId);

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                attInfo.Name, projectGuid, repInfo.Name, repInfo.GUID);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            block.Variables.Add("PLASTIC_ATTRIBUTE_NAME", attInfo.Name);
            block.Variables.Add("PLASTIC_COMMENT", attInfo.Comment);

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForCreateAttribute(
                eventtype, attInfo, repInfo.Name, userName,
                ServerSettings.Get().GetFullServerForOrganization(orgId));

            ExecuteServerSideTriggers(eventtype, triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Fires triggers when attribute values are set on objects. objectIds and attributeValues
        /// are parallel arrays: value i belongs to object i.
        /// </summary>
        internal static void RunChangeAttributeValueTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepId repId,
            long attributeId,
            long[] objectIds,
            string[] attributeValues,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.chattvalue, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId));

            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, repId);

            // Only the attribute id arrives here, so its info is read first. Both the block and
            // the realization query below need the attribute name.
            AttributeInfo attInfo = DataQueryFactory.Get().GetAttributeInfo(
                orgId, repId, attributeId, trId);

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                attInfo.Name, projectGuid, repInfo.Name, repInfo.GUID);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            block.Variables.Add("PLASTIC_ATTRIBUTE_NAME", attInfo.Name);

            // Fetches the realizations stored for these objects. The before phase reads them as
            // old values, and the after phase lists them as they are.
            IList<AttributeRealizationInfo> attrealizations =
                DataQueryFactory.Get().FindAttributeRealizationForObjects(
                    orgId, repId, attInfo.Name, new List<long>(objectIds));

            // Input lines differ by phase; GetAttributeTriggerInputInfo chooses between the
            // old/new format and the value-only format.
            block.Input.AddRange(
                GetAttributeTriggerInputInfo(
                    orgId, eventtype, repId, attInfo.Name,
                    attrealizations, objectIds, attributeValues, trId));

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForChangeAttributeValue(
                eventtype, attributeValues,
                repInfo.Name,
                attInfo,
                ServerSettings.Get().GetFullServerForOrganization(orgId),
                userName);

            // This call must come after ForChangeAttributeValue, because it overwrites the
            // message's changeset, branch, label and attribute flag.
            GetObjectInfoFromAttribute(orgId, repId, objectIds, humanReadableMessage, trId);

            ExecuteServerSideTriggers(eventtype, triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Derives the message's object fields from the attributed objects. Each object's source
        /// string starts with cs:, br: or lb:, and that prefix decides which field it feeds.
        /// Changeset keeps the last changeset seen, while Branch and Label append each name to what
        /// is already there. Objects of other types give an empty string and are skipped. For
        /// objects cs:12 and br:task42, Changeset ends as 12, Branch as task42, and Label stays
        /// empty.
        /// </summary>
        private static void GetObjectInfoFromAttribute(
            uint orgId, RepId repId, long[] objectIds, HumanReadableMessage humanReadableMessage, Guid trId)
        {
            // These defaults remain when no object of a kind is found: -1 for no changeset, and
            // empty branch and label.
            humanReadableMessage.Changeset = -1;
            humanReadableMessage.Branch = string.Empty;
            humanReadableMessage.IsAttribute = true;
            humanReadableMessage.Label = string.Empty;

            for (var i = 0; i < objectIds.Length; i++)
            {
                ObjectType objectType = RepObjectTypeRetriever.Get(orgId, repId, objectIds[i], trId);
                string attributeSourceInfo = GetAttributeSourceInfo(orgId, repId, objectType, objectIds[i], trId);

                if (string.IsNullOrEmpty(attributeSourceInfo))
                    continue;

                // Convert.ToInt32 parses the text after cs:, so the changeset number must fit in
                // an int.
                if (attributeSourceInfo.StartsWith(csetPrefix))
                    humanReadableMessage.Changeset = Convert.ToInt32(attributeSourceInfo.Substring(csetPrefix.Length));

                if (attributeSourceInfo.StartsWith(branchPrefix))
                    humanReadableMessage.Branch += attributeSourceInfo.Substring(branchPrefix.Length);

                if (attributeSourceInfo.StartsWith(labelPrefix))
                    humanReadableMessage.Label += attributeSourceInfo.Substring(labelPrefix.Length);
            }
        }

        /// <summary>
        /// Fires changeset-removal triggers. The changeset's branch is read by id and may be
        /// missing.
        /// </summary>
        internal static void RunRemoveChangesetTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            ChangesetInfo changesetInfo,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.rmchangeset, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, changesetInfo.RepId));

            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, changesetInfo.RepId);
            BranchInfo brInfo = BranchHandler.DoGetBranchInfo(
                orgId, changesetInfo.RepId, changesetInfo.BranchId, trId);
            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            // The block's object name is the changeset's internal Id, while the number variable
            // below uses ChangesetId.
            TriggerExecutionBlock block = new TriggerExecutionBlock(
                changesetInfo.Id.ToString(), projectGuid, repInfo.Name, repInfo.GUID);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            // A missing branch is mapped to an empty string before splitting, because LastIndexOf
            // on a null string would throw.
            string branchName = GetChildBranchNameFromFullBranchName(brInfo == null ? string.Empty : brInfo.Name);

            block.Variables.Add("PLASTIC_REPOSITORY_ID", changesetInfo.RepId.ToString());
            block.Variables.Add("PLASTIC_CHANGESET_NUMBER", changesetInfo.ChangesetId.ToString());
            block.Variables.Add(
                "PLASTIC_CHANGESET_OWNER",
                SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(changesetInfo.Owner));
            block.Variables.Add("PLASTIC_BRANCH_NAME", branchName);
            block.Variables.Add("PLASTIC_COMMENT", changesetInfo.Comment);

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForRemoveChangeset(
                eventtype, changesetInfo, repInfo.Name, brInfo,
                ServerSettings.Get().GetFullServerForOrganization(orgId),
                userName);

            ExecuteServerSideTriggers(eventtype, triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Fires branch-removal triggers. A null branch returns before any trigger query.
        /// </summary>
        internal static void RunRemoveBranchTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            BranchInfo branchInfo,
            DeleteBranchOptions options,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            if (branchInfo == null)
                return;

            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.rmbranch, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, branchInfo.RepId));

            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, branchInfo.RepId);

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                branchInfo.Name, projectGuid, repInfo.Name, repInfo.GUID);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            // The short name is the part after the last '/', for example task42 from /main/task42.
            string brName = GetChildBranchNameFromFullBranchName(branchInfo.Name);

            block.Variables.Add("PLASTIC_REPOSITORY_ID", branchInfo.RepId.ToString());
            block.Variables.Add("PLASTIC_BRANCH_NAME", brName);
            block.Variables.Add("PLASTIC_FULL_BRANCH_NAME", branchInfo.Name);
            block.Variables.Add("PLASTIC_COMMENT", branchInfo.Comment);
            // bool.ToString yields True or False with a capital letter, unlike the lowercase true
            // or false that IsShelve returns.
            block.Variables.Add("PLASTIC_BRANCH_DELETION_INCLUDES_CHANGESETS",
                options.HasFlag(DeleteBranchOptions.IncludeChangesets).ToString());

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForRemoveBranch(
                eventtype, branchInfo, repInfo.Name,
                ServerSettings.Get().GetFullServerForOrganization(orgId),
                userName);

            ExecuteServerSideTriggers(eventtype, triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Label-removal triggers expose the label, its changeset, and that changeset's branch. The
        /// branch is found through the changeset's BranchId, not through the label.
        /// </summary>
        internal static void RunRemoveLabelTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            MarkerInfo labelInfo,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.rmlabel, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, labelInfo.RepId));

            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, labelInfo.RepId);
            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                labelInfo.Name, projectGuid, repInfo.Name, repInfo.GUID);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            block.Variables.Add("PLASTIC_REPOSITORY_ID", labelInfo.RepId.ToString());
            block.Variables.Add("PLASTIC_LABEL_NAME", labelInfo.Name);
            block.Variables.Add("PLASTIC_COMMENT", labelInfo.Comment);

            ChangesetInfo chsetInfo = DataQueryFactory.Get().FindChangesetByNumber(
                orgId, labelInfo.RepId, labelInfo.Changeset, trId);

            block.Variables.Add("PLASTIC_CHANGESET_NUMBER", chsetInfo.ChangesetId.ToString());
            block.Variables.Add(
                "PLASTIC_CHANGESET_OWNER",
                SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(chsetInfo.Owner));

            // This is the branch that holds the labelled changeset; only its short name goes into
            // the branch-name variable.
            BranchInfo csetBranchInfo = BranchHandler.DoGetBranchInfo(
                orgId, chsetInfo.RepId, chsetInfo.BranchId, trId);

            block.Variables.Add(
                "PLASTIC_BRANCH_NAME",
                GetChildBranchNameFromFullBranchName(csetBranchInfo.Name));

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForRemoveLabel(
                eventtype, labelInfo, repInfo.Name, chsetInfo,
                ServerSettings.Get().GetFullServerForOrganization(orgId),
                userName);

            ExecuteServerSideTriggers(eventtype, triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Fires attribute-removal triggers. A null attribute returns before any trigger query.
        /// </summary>
        internal static void RunRemoveAttributeTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            AttributeInfo attributeInfo,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            if (attributeInfo == null)
                return;

            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.rmattribute, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, attributeInfo.RepId));

            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, attributeInfo.RepId);

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                attributeInfo.Name, projectGuid, repInfo.Name, repInfo.GUID);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            block.Variables.Add("PLASTIC_REPOSITORY_ID", attributeInfo.RepId.ToString());
            block.Variables.Add("PLASTIC_ATTRIBUTE_NAME", attributeInfo.Name);
            block.Variables.Add("PLASTIC_COMMENT", attributeInfo.Comment);

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForRemoveAttribute(
                eventtype, attributeInfo, repInfo.Name,
                ServerSettings.Get().GetFullServerForOrganization(orgId),
                userName);

            ExecuteServerSideTriggers(eventtype, triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Fires review-creation triggers. AddReviewVariableBlock adds the title, status, owner,
        /// target and counters, and subscribers are added only in the after phase.
        /// </summary>
        internal static void RunCreateReviewTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            ReviewInfo reviewInfo,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.mkreview, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, reviewInfo.RepId));

            if (!HasAnyTrigger(triggers))
                return;

            string userName = GetUserName(orgId, user);

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, reviewInfo.RepId);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            // The review title is the block's object name for every review event.
            TriggerExecutionBlock block = new TriggerExecutionBlock(
                reviewInfo.Title,
                projectGuid,
                repInfo.Name,
                repInfo.GUID);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            // trId is used here only to read a branch target's name and a merge request's
            // destination branch.
            AddReviewVariableBlock(orgId, block, reviewInfo, trId);

            // Subscribers are computed only in the after phase, as they are for every review event
            // in this class.
            if (eventtype == EnumTriggerEventType.after)
                AddReviewSubscribersBlock(orgId, reviewInfo.RepId, reviewInfo, block);

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForCreateReview(
                orgId, eventtype, repInfo, reviewInfo, userName);

            ExecuteServerSideTriggers(eventtype, triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Fires branch-rename triggers with both the old and the new names. The new full name
        /// keeps the current parent: parent /main and newName fix12 give /main/fix12, and with no
        /// parent the result is /fix12.
        /// </summary>
        internal static void RunMoveBranchTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            BranchInfo branchInfo,
            string newName,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.mvbranch, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, branchInfo.RepId));

            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, branchInfo.RepId);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                branchInfo.Name,
                projectGuid, repInfo.Name, repInfo.GUID);

            AddStandardVariableBlock(orgId, block,
                GetUserName(orgId, user), clientMachine);

            BranchInfo brParentInfo = BranchHandler.DoGetBranchInfo(
                orgId, branchInfo.RepId, branchInfo.ParentBranchId, trId);

            string brName = GetChildBranchNameFromFullBranchName(branchInfo.Name);
            // string.Concat with the char '/' joins the parent path and the new leaf name.
            string newBranchName = string.Concat(
                brParentInfo != null ? brParentInfo.Name : string.Empty, '/', newName);

            block.Variables.Add("PLASTIC_REPOSITORY_ID", branchInfo.RepId.ToString());
            block.Variables.Add("PLASTIC_BRANCH_NAME", brName);
            block.Variables.Add("PLASTIC_FULL_BRANCH_NAME", branchInfo.Name);
            block.Variables.Add("PLASTIC_BRANCH_NEW_NAME", newName);
            block.Variables.Add("PLASTIC_FULL_BRANCH_NEW_NAME", newBranchName);
            block.Variables.Add("PLASTIC_COMMENT", branchInfo.Comment);

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForMoveBranch(
                eventtype, branchInfo, newBranchName, repInfo.Name,
                ServerSettings.Get().GetFullServerForOrganization(orgId),
                GetUserName(orgId, user));

            ExecuteServerSideTriggers(eventtype, triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Compares the original and edited ReviewInfo to collect actions, then runs the edit
        /// triggers with currentReviewInfo supplying the variables. The caller supplies the
        /// triggers, so no trigger query runs here, and no timeline comment is passed. The title is
        /// compared here, while status and assignee are compared inside their helpers. An unchanged
        /// field adds nothing; with no changes, the triggers still run with empty action variables.
        /// </summary>
        internal static void RunEditLegacyReviewTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepId repId,
            TriggerInfo[] triggers,
            ReviewInfo originalReviewInfo,
            ReviewInfo editedReviewInfo,
            ReviewInfo currentReviewInfo,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            if (!HasAnyTrigger(triggers))
                return;

            // The repository is resolved from currentReviewInfo.RepId, while repId is passed on
            // separately to the subscriber lookup.
            RepositoryInfo repInfo = GetRepositoryInfo(orgId, currentReviewInfo.RepId);
            List<string> actions = new List<string>();
            List<string> actionsInfo = new List<string>();

            if (originalReviewInfo.Title != editedReviewInfo.Title)
                AddReviewActionForEditTitle(editedReviewInfo.Title, actions, actionsInfo);

            AddReviewActionForEditStatus(
                originalReviewInfo.StatusId, editedReviewInfo.StatusId,
                actions, actionsInfo);

            AddReviewActionForEditAssignee(
                orgId, originalReviewInfo.Assignee, editedReviewInfo.Assignee,
                actions, actionsInfo);

            RunEditReviewTriggers(
                orgId, eventtype, repId, triggers, repInfo, currentReviewInfo, actions, actionsInfo,
                string.Empty, trId, user, clientMachine, methodCall);
        }

        /// <summary>
        /// Title, merge request status and destination branch edits share
        /// RunEditReviewTriggersWithAction. Each one passes a callback that adds its action from
        /// the stored ReviewInfo and the new value.
        /// </summary>
        internal static void RunEditReviewTitleTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepId repId,
            long reviewId,
            string newTitle,
            string timelineCommentText,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            RunEditReviewTriggersWithAction(
                orgId, eventtype, repId, reviewId, timelineCommentText,
                trId, user, clientMachine, methodCall,
                (ReviewInfo reviewInfo,
                 List<string> actions,
                 List<string> actionsInfo) =>
                {
                    // The stored title is not compared here, so this path always records an edit
                    // title action.
                    AddReviewActionForEditTitle(newTitle, actions, actionsInfo);
                });
        }

        /// <summary>
        /// The old status comes from the ReviewInfo read from the data store. When it equals
        /// newStatus, no action is added, but the triggers still run.
        /// </summary>
        internal static void RunEditMergeRequestStatusTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepId repId,
            long reviewId,
            MergeRequestStatus newStatus,
            string timelineCommentText,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            RunEditReviewTriggersWithAction(
                orgId, eventtype, repId, reviewId, timelineCommentText,
                trId, user, clientMachine, methodCall,
                (ReviewInfo reviewInfo,
                 List<string> actions,
                 List<string> actionsInfo) =>
                {
                    AddReviewActionForEditMergeRequestStatus(
                        reviewInfo.MergeRequestStatus, newStatus,
                        actions, actionsInfo);
                });
        }

        /// <summary>
        /// The old destination comes from the stored ReviewInfo. Branch ids are compared first and
        /// full names second.
        /// </summary>
        internal static void RunEditMergeRequestDestinationBranchTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepId repId,
            long reviewId,
            long newMergeDestinationBranchId,
            string timelineCommentText,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            RunEditReviewTriggersWithAction(
                orgId, eventtype, repId, reviewId, timelineCommentText,
                trId, user, clientMachine, methodCall,
                (ReviewInfo reviewInfo,
                 List<string> actions,
                 List<string> actionsInfo) =>
                {
                    AddReviewActionForEditMergeRequestDestinationBranch(
                        orgId, repId,
                        reviewInfo.MergeDestinationBranchId, newMergeDestinationBranchId, trId,
                        actions, actionsInfo);
                });
        }

        /// <summary>
        /// Runs edit triggers with the single action add reviewer and the reviewer's name as its
        /// info. A null reviewer, no triggers, or a missing review ends the call without running
        /// anything.
        /// </summary>
        internal static void RunAddReviewerTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepId repId,
            long reviewId,
            SEID reviewer,
            string timelineCommentText,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            if (reviewer == null)
                return;

            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.editreview, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId));

            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, repId);
            ReviewInfo reviewInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);
            if (reviewInfo == null)
                return;

            List<string> actions = new List<string>
            {
                "add reviewer"
            };

            // A name that cannot be resolved becomes an empty string, so the joined action info
            // keeps exactly one entry per action.
            List<string> actionsInfo = new List<string>
            {
                SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(reviewer) ?? string.Empty
            };

            RunEditReviewTriggers(
                orgId, eventtype, repId, triggers,
                repInfo, reviewInfo, actions, actionsInfo, timelineCommentText,
                trId, user, clientMachine, methodCall);
        }

        /// <summary>
        /// Same flow as RunAddReviewerTriggers, with the action remove reviewer.
        /// </summary>
        internal static void RunRemoveReviewerTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepId repId,
            long reviewId,
            SEID reviewer,
            string timelineCommentText,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            if (reviewer == null)
                return;

            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.editreview, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId));

            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, repId);
            ReviewInfo reviewInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);
            if (reviewInfo == null)
                return;

            List<string> actions = new List<string>
            {
                "remove reviewer"
            };

            List<string> actionsInfo = new List<string>
            {
                SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(reviewer) ?? string.Empty
            };

            RunEditReviewTriggers(
                orgId, eventtype, repId, triggers,
                repInfo, reviewInfo, actions, actionsInfo, timelineCommentText,
                trId, user, clientMachine, methodCall);
        }

        /// <summary>
        /// Same flow as RunAddReviewerTriggers, but the info carries the reviewer's new status as
        /// name:status.
        /// </summary>
        internal static void RunUpdateReviewerTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepId repId,
            long reviewId,
            SEID reviewer,
            CodeReviewStatus status,
            string timelineCommentText,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            if (reviewer == null)
                return;

            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.editreview, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId));

            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, repId);
            ReviewInfo reviewInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);
            if (reviewInfo == null)
                return;

            List<string> actions = new List<string>
            {
                "update reviewer"
            };

            string reviewerName = SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(reviewer) ?? string.Empty;
            // The status is cast to byte and named by GetStatusNameFromId. For example, status
            // value 1 gives userA:Reviewed.
            List<string> actionsInfo = new List<string>
            {
                reviewerName + ":" + GetStatusNameFromId((byte)status)
            };

            RunEditReviewTriggers(
                orgId, eventtype, repId, triggers,
                repInfo, reviewInfo, actions, actionsInfo, timelineCommentText,
                trId, user, clientMachine, methodCall);
        }

        /// <summary>
        /// Fires edit triggers for a comment on a review. A reviewId of -1 returns before any
        /// query. Actions are passed as null, so both action variables are empty strings, while
        /// commentAction fills the comment action variable.
        /// </summary>
        internal static void RunCodeReviewCommentTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepId repId,
            long reviewId,
            string comment,
            string commentAction,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            if (reviewId == -1)
                return;

            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.editreview, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId));

            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, repId);
            ReviewInfo reviewInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);
            if (reviewInfo == null)
                return;

            string userName = GetUserName(orgId, user);

            // No action lists are passed: the comment text and commentAction are the only
            // event-specific data.
            TriggerExecutionBlock block = BuildEditReviewTriggerExecutionBlock(
                orgId, repInfo.Name, repInfo.GUID, reviewInfo,
                null, null,
                comment, commentAction,
                trId, userName, clientMachine);

            if (eventtype == EnumTriggerEventType.after)
                AddReviewSubscribersBlock(orgId, repId, reviewInfo, block);

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForCodeReviewComment(
                orgId, eventtype, repInfo, reviewInfo, comment, userName);

            ExecuteServerSideTriggers(eventtype, triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// A reply carries only the id of its parent comment, so the review is found through that
        /// comment's ReviewId. A missing comment or review ends the call. The comment action is
        /// always Created.
        /// </summary>
        internal static void RunCreateCodeReviewCommentReplyTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepId repId,
            long parentCommentId,
            string comment,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.editreview, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId));

            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, repId);
            CodeReviewCommentInfo parentCommentInfo = DataQueryFactory.Get()
                .GetCodeReviewCommentInfo(orgId, repId, parentCommentId);
            if (parentCommentInfo == null)
                return;

            ReviewInfo reviewInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, parentCommentInfo.ReviewId);
            if (reviewInfo == null)
                return;

            string userName = GetUserName(orgId, user);

            TriggerExecutionBlock block = BuildEditReviewTriggerExecutionBlock(
                orgId, repInfo.Name, repInfo.GUID, reviewInfo,
                null, null,
                comment, "Created",
                trId, userName, clientMachine);

            if (eventtype == EnumTriggerEventType.after)
                AddReviewSubscribersBlock(orgId, repId, reviewInfo, block);

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForCodeReviewComment(
                orgId, eventtype, repInfo, reviewInfo, comment, userName);

            ExecuteServerSideTriggers(eventtype, triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Builds the review subscribers variable. Subscriptions are deduplicated by SEID, keeping
        /// the first entry. Groups are expanded into their non-group members, who inherit the
        /// group's entry unless they already subscribed directly. Each user must not be marked
        /// UserIsUnsubscribed and must pass CheckSubscriber at both server and repository level.
        /// Each output entry is the HTML-encoded name, a colon and the subscription reason, with
        /// entries joined by ';'.
        /// </summary>
        private static void AddReviewSubscribersBlock(
            uint orgId, RepId repId, ReviewInfo reviewInfo, TriggerExecutionBlock block)
        {
            var nestedSubscriptions = SubscriptionQueryFactory.Get().GetAllObjectSubscriptions(
                orgId, repId, ObjectType.Review, reviewInfo.Id);

            var nestedMails = new HashSet<SEID>();
            var mails = new HashSet<SEID>();
            // Maps each user or group SEID to the subscription entry that decides its reason.
            // Expanded group members get their group's entry.
            var objectSubscriptions = new Dictionary<SEID, ObjectSubscriptionInfo>();
            foreach (ObjectSubscriptionInfo objectSubscription in nestedSubscriptions)
            {
                // A SEID listed more than once keeps its first subscription entry.
                if (objectSubscriptions.ContainsKey(objectSubscription.User))
                    continue;

                objectSubscriptions[objectSubscription.User] = objectSubscription;

                // A group never enters the mails set itself; it is only collected for expansion
                // below.
                if (objectSubscription.User.IsGroup)
                {
                    nestedMails.Add(objectSubscription.User);
                    continue;
                }

                mails.Add(objectSubscription.User);
            }

            // RepId.Invalid selects the server-wide subscription settings, and repId the
            // repository's own. Groups are checked against both before they are expanded.
            var serverNestedSubscriptionInfos = SubscriptionQueryFactory.Get().LookupSubscriptions(
                orgId, RepId.Invalid, nestedMails);

            var repositoryNestedSubscriptionInfos = SubscriptionQueryFactory.Get().LookupSubscriptions(
                orgId, repId, nestedMails);

            foreach (SEID nestedMail in nestedMails)
            {
                string nestedMailName = CheckSubscriber(
                    orgId, nestedMail, serverNestedSubscriptionInfos, repositoryNestedSubscriptionInfos);

                // A group that fails the check contributes no members at all.
                if (string.IsNullOrEmpty(nestedMailName))
                    continue;

                ObjectSubscriptionInfo objectSubscriptionInfo = objectSubscriptions[nestedMail];
                var securityMembers = SecurityFactory.GetUser(orgId).GetGroupMembers(
                    nestedMailName, true);

                foreach (SecurityMember securityMember in securityMembers)
                {
                    // Each member name is turned back into a SEID. Nested groups returned among
                    // the members are skipped, so only users join mails.
                    var securityMemberSeid = SecurityFactory.GetSeidFromName(orgId, securityMember.Name, securityMember.IsGroup);
                    if (securityMemberSeid.IsGroup)
                        continue;

                    // HashSet.Add returns false for a user who is already present, so a direct
                    // subscriber or a member of an earlier group keeps the existing entry. The
                    // dictionary Add is reached only for new users, so it never sees a duplicate
                    // key.
                    if (mails.Add(securityMemberSeid))
                        objectSubscriptions.Add(
                            securityMemberSeid, objectSubscriptionInfo);
                }
            }

            // The settings are looked up again for the full user set, because users added by group
            // expansion were not part of the first lookup.
            var serverSubscriptionInfos = SubscriptionQueryFactory.Get().LookupSubscriptions(
                orgId, RepId.Invalid, mails);

            var repositorySubscriptionInfos = SubscriptionQueryFactory.Get().LookupSubscriptions(
                orgId, repId, mails);

            var subscriptionReasonValue = new StringBuilder();
            foreach (var mail in mails)
            {
                ObjectSubscriptionInfo objectSubscription = objectSubscriptions[mail];
                // Because direct entries are registered before any group expansion, a user's own
                // unsubscription wins over a group subscription that would include them.
                if (objectSubscription.Reason == ObjectSubscriptionReason.UserIsUnsubscribed)
                    continue;

                string mailName = CheckSubscriber(
                    orgId, mail, serverSubscriptionInfos, repositorySubscriptionInfos);

                if (string.IsNullOrEmpty(mailName))
                    continue;

                // The separator goes only between entries, so a single subscriber produces no
                // trailing ';'.
                if (subscriptionReasonValue.Length > 0)
                    subscriptionReasonValue.Append(';');

                // Names are HTML-encoded, so a name containing & or < appears in its encoded form.
                subscriptionReasonValue.AppendFormat(
                    "{0}:{1}", WebUtility.HtmlEncode(mailName), objectSubscription.Reason);
            }

            block.Variables.Add("PLASTIC_REVIEW_SUBSCRIBERS", subscriptionReasonValue.ToString());
        }

        /// <summary>
        /// Returns the subscriber's name, or null when a server-wide or repository setting exists
        /// for them without the Reviews flag. A subscriber with no setting at either level passes,
        /// so each level can only exclude and never include.
        /// </summary>
        private static string CheckSubscriber(
            uint orgId,
            SEID subscriber,
            Dictionary<SEID, SubscriptionInfo> serverSubscriptionInfos,
            Dictionary<SEID, SubscriptionInfo> repositorySubscriptionInfos)
        {
            if (serverSubscriptionInfos.TryGetValue(subscriber, out var serverSubscriptionInfo) &&
                !serverSubscriptionInfo.SubscriptionType.HasFlag(
                    SubscriptionType.Reviews))
            {
                return null;
            }

            if (repositorySubscriptionInfos.TryGetValue(subscriber, out var repositorySubscriptionInfo) &&
                !repositorySubscriptionInfo.SubscriptionType.HasFlag(
                    SubscriptionType.Reviews))
            {
                return null;
            }

            return SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(subscriber);
        }

        /// <summary>
        /// Repository-creation triggers receive the name, GUID and type from the caller instead of
        /// a RepositoryInfo, so the project GUID is resolved from the name alone.
        /// </summary>
        internal static void RunCreateRepositoryTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            string repName,
            Guid repGuid,
            RepositoryType type,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            // The repository type comes straight from the caller rather than from a lookup by id.
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.mkrep, eventtype, type);

            if (!HasAnyTrigger(triggers))
                return;

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repName);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                repName, projectGuid, repName, repGuid);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForCreateRepository(
                eventtype, repName,
                ServerSettings.Get().GetFullServerForOrganization(orgId), userName);

            ExecuteServerSideTriggers(eventtype, triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Uses the caller's RepositoryInfo instead of GetRepositoryInfo, so no lookup by repId
        /// happens and no REP_NOT_FOUND is thrown here. repId is exposed only as a variable.
        /// </summary>
        internal static void RunRemoveRepositoryTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepId repId,
            RepositoryInfo repInfo,
            Guid trId, SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.rmrep, eventtype, repInfo.Type);

            if (!HasAnyTrigger(triggers))
                return;

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                repInfo.Name, projectGuid, repInfo.Name, repInfo.GUID);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            block.Variables.Add(
                "PLASTIC_REPOSITORY_ID", repId.ToString());

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForRemoveRepository(
                eventtype, repInfo.Name,
                ServerSettings.Get().GetFullServerForOrganization(orgId),
                userName);

            ExecuteServerSideTriggers(eventtype, triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Replication triggers fix their phase inside each method instead of taking an event type.
        /// The object name is empty, and the branch is given as a branch spec.
        /// </summary>
        internal static void RunReplicationReadBeforeTriggers(
            uint orgId,
            BranchInfo brInfo,
            RepositoryInfo repInfo,
            Guid trId, SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.replicationread,
                EnumTriggerEventType.before,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repInfo.Id));

            if (!HasAnyTrigger(triggers))
                return;

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                string.Empty, projectGuid, repInfo.Name, repInfo.GUID);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            // The result is the branch's BranchName, followed by @rep: and the text of the
            // repository spec.
            var branchSpec = BuildBranchSpec(brInfo, repInfo);

            block.Variables.Add("PLASTIC_BRANCH", branchSpec);

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForReplicationReadBefore(
                brInfo.Name, repInfo.Name,
                ServerSettings.Get().GetFullServerForOrganization(orgId), userName);

            ExecuteServerSideTriggers(EnumTriggerEventType.before,
                triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Same block as the read-before method, for the after phase.
        /// </summary>
        internal static void RunReplicationReadAfterTriggers(
            uint orgId,
            BranchInfo brInfo,
            RepositoryInfo repInfo,
            Guid trId, SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.replicationread,
                EnumTriggerEventType.after,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repInfo.Id));

            if (!HasAnyTrigger(triggers))
                return;

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                string.Empty, projectGuid, repInfo.Name, repInfo.GUID);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            var branchSpec = BuildBranchSpec(brInfo, repInfo);

            block.Variables.Add("PLASTIC_BRANCH", branchSpec);

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForReplicationReadAfter(
                brInfo.Name, repInfo.Name,
                ServerSettings.Get().GetFullServerForOrganization(orgId), userName);

            ExecuteServerSideTriggers(EnumTriggerEventType.after,
                triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Before a replication write, the triggers also see the source repository as
        /// rep:name@server; after the write, they see the replication id instead.
        /// </summary>
        internal static void RunReplicationWriteBeforeTriggers(
            uint orgId,
            BranchInfo brInfo,
            RepositoryInfo repInfo,
            ReplicationOperationInfo repSource,
            Guid trId, SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.replicationwrite,
                EnumTriggerEventType.before,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repInfo.Id));

            if (!HasAnyTrigger(triggers))
                return;

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                string.Empty, projectGuid, repInfo.Name, repInfo.GUID);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            block.Variables.Add("PLASTIC_BRANCH", BuildBranchSpec(brInfo, repInfo));
            block.Variables.Add("PLASTIC_REPLICATION_SOURCE",
                BuildRepSourceSpec(repSource.Source));

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForReplicationWriteBefore(
                brInfo.Name, repInfo.Name,
                ServerSettings.Get().GetFullServerForOrganization(orgId), userName);

            ExecuteServerSideTriggers(EnumTriggerEventType.before
                , triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// The after-write block replaces the source variable with the id of the finished
        /// replication.
        /// </summary>
        internal static void RunReplicationWriteAfterTriggers(
            uint orgId,
            BranchInfo brInfo,
            RepositoryInfo repInfo,
            long replicationId,
            Guid trId, SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.replicationwrite,
                EnumTriggerEventType.after,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repInfo.Id));

            if (!HasAnyTrigger(triggers))
                return;

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                string.Empty, projectGuid, repInfo.Name, repInfo.GUID);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            block.Variables.Add("PLASTIC_BRANCH", BuildBranchSpec(brInfo, repInfo));
            block.Variables.Add("PLASTIC_REPLICATION_ID", replicationId.ToString());

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForReplicationWriteAfter(
                brInfo.Name, repInfo.Name,
                ServerSettings.Get().GetFullServerForOrganization(orgId), userName);

            ExecuteServerSideTriggers(EnumTriggerEventType.after,
                triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Add-before triggers run only when the changed tree yields at least one added path, and
        /// those paths become the input lines unchanged. A null tree also returns early, but only
        /// after the trigger query.
        /// </summary>
        internal static void RunAddItemBeforeTriggers(
            uint orgId,
            RepId repId,
            ChangedNode changed,
            string comment,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.add, EnumTriggerEventType.before,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId));

            if (!HasAnyTrigger(triggers) || changed == null)
                return;

            List<string> addedPaths = OperationsInTree.GetAddedPaths(changed);
            if (addedPaths.Count == 0)
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, repId);

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                string.Empty, projectGuid, repInfo.Name, repInfo.GUID);

            block.Input.AddRange(addedPaths);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            block.Variables.Add("PLASTIC_COMMENT", comment);

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForAddItemBefore(
                changed, repInfo.Name,
                ServerSettings.Get().GetFullServerForOrganization(orgId),
                userName);

            ExecuteServerSideTriggers(EnumTriggerEventType.before,
                triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// The items are passed both to the block constructor and, formatted by
        /// GetInputLinesFromAddedItems, as input lines.
        /// </summary>
        internal static void RunAddItemAfterTriggers(
            uint orgId,
            RepId repId,
            long brId,
            List<ChangedItem> items,
            string comment,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.add, EnumTriggerEventType.after,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId));

            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, repId);

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                string.Empty, projectGuid, repInfo.Name, repInfo.GUID, items);

            block.Input.AddRange(
                GetInputLinesFromAddedItems(repInfo.Name, repInfo.Server, items));

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            block.Variables.Add("PLASTIC_COMMENT", comment);

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForAddItemAfter(
                items, repInfo, userName);

            ExecuteServerSideTriggers(EnumTriggerEventType.after, triggers,
                block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Check-in triggers for either phase; the caller fetches the triggers. Both phases get the
        /// branch names and the shelve flag. The after phase adds the changeset list, the created
        /// id and the merge links, and the before phase adds the pending merge links.
        /// createdChangesetId is shown in the message only when items exist.
        /// </summary>
        internal static void RunCheckInTriggers(
            uint orgId,
            RepId repId,
            long brId,
            EnumTriggerEventType eventtype,
            TriggerInfo[] triggers,
            List<ChangedItem> items,
            long createdChangesetId,
            string changesets,
            string comment,
            PendingMergeLink[] pendingMergeLinks,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, repId);

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                string.Empty, projectGuid, repInfo.Name, repInfo.GUID, items);

            block.Input.AddRange(
                GetInputLinesFromChangedItems(repInfo.Name, repInfo.Server, items));

            AddStandardVariableBlock(orgId, block, userName, clientMachine);
            block.Variables.Add("PLASTIC_COMMENT", comment);

            // GetBranchName returns an empty string for an unknown branch, and
            // GetChildBranchNameFromFullBranchName then passes that empty string through.
            string fullBranchName = GetBranchName(orgId, repInfo.Id, brId, trId);
            block.Variables.Add(
                "PLASTIC_BRANCH_NAME",
                GetChildBranchNameFromFullBranchName(fullBranchName));
            block.Variables.Add("PLASTIC_FULL_BRANCH_NAME", fullBranchName);

            if (eventtype == EnumTriggerEventType.after) {
                // The newline-separated changeset list becomes one line: two lines a and b become
                // a;b.
                block.Variables.Add("PLASTIC_CHANGESET", changesets.Replace('\n', ';'));
                block.Variables.Add("PLASTIC_CHANGESET_ID", createdChangesetId.ToString());
                block.Variables.Add(
                    "PLASTIC_MERGE_LINKS",
                    PendingMergeLinkStringSerializer.ConvertMergeLinksToString(
                        pendingMergeLinks, repInfo.Name, repInfo.Server));
            }

            // The same serializer fills a different variable name in the before phase, because the
            // merge links are still pending then.
            if (eventtype == EnumTriggerEventType.before) {
                block.Variables.Add(
                    "PLASTIC_PENDING_MERGE_LINKS",
                    PendingMergeLinkStringSerializer.ConvertMergeLinksToString(
                        pendingMergeLinks, repInfo.Name, repInfo.Server));
            }

            block.Variables.Add("PLASTIC_SHELVE", IsShelve(brId));

            // With null or empty items, the message shows changeset 0 instead of
            // createdChangesetId.
            long csetIdToShow = (items != null && items.Count > 0) ? createdChangesetId : 0;

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForCheckIn(
                csetIdToShow, eventtype, comment, repInfo, fullBranchName, userName);

            ExecuteServerSideTriggers(eventtype, triggers, block,
                humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Security triggers always run in the after phase. An invalid repId is replaced by the
        /// repository id from an ACL exception when there is one. A missing or Unknown type is read
        /// for a valid repId and falls back to VCS otherwise. With no repository, the block has an
        /// empty name and GUIDs, and the message says unknown.
        /// </summary>
        internal static void RunSecurityTriggers(
            uint orgId,
            RepId repId,
            RepositoryType? repositoryType,
            CmSecurityException cmSecurityException,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            if (repId.Equals(RepId.Invalid))
            {
                if (cmSecurityException is CmSecurityAclException aclException)
                    repId = aclException.RepId;
            }

            if (!repositoryType.HasValue ||
                repositoryType.Value == RepositoryType.Unknown)
            {
                // VCS is the default when no repository is known, so VCS triggers are the ones
                // selected for such exceptions.
                repositoryType = repId.Equals(RepId.Invalid) ?
                    Common.RepositoryType.VCS :
                    RepositoryQueryFactory.Get().
                        GetRepositoryTypeByRepId(orgId, repId);
            }

            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.security, EnumTriggerEventType.after, repositoryType.Value);

            if (!HasAnyTrigger(triggers))
                return;

            string userName = GetUserName(orgId, user);

            // The query is used directly rather than GetRepositoryInfo, so a missing repository
            // gives null here instead of an exception.
            RepositoryInfo repInfo = repId.Equals(RepId.Invalid) ?
                null :
                RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId);

            Guid projectGuid = repInfo != null ?
                ResolveProjectGuid(orgId, repInfo.Name) :
                Guid.Empty;

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                string.Empty, projectGuid,
                repInfo == null ? string.Empty : repInfo.Name,
                repInfo == null ? Guid.Empty : repInfo.GUID);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            // Every security exception supplies its message; only ACL exceptions add permission
            // and object details below.
            block.Variables.Add("PLASTIC_MESSAGE", cmSecurityException.Message);

            CmSecurityAclException aclEx = cmSecurityException as CmSecurityAclException;

            if (aclEx != null)
                AddSecurityVariablesFromAclException(repInfo != null ? repInfo.Id : RepId.Invalid,
                    aclEx, block);

            var repName = repInfo != null ? repInfo.Name : "unknown";
            HumanReadableMessage humanReadableMessage = TriggerMessage.ForSecurity(
                block,
                repName,
                ServerSettings.Get().GetFullServerForOrganization(orgId),
                GetUserName(orgId, user));

            ExecuteServerSideTriggers(EnumTriggerEventType.after,
                triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Adds the permission and object descriptions, plus the repository id, taken from repId
        /// or, when that is invalid, from the exception. When both are invalid, the id variable is
        /// left out.
        /// </summary>
        private static void AddSecurityVariablesFromAclException(
            RepId repId, CmSecurityAclException aclEx, TriggerExecutionBlock block)
        {
            block.Variables.Add("PLASTIC_PERMISSIONS", aclEx.Permissions);
            block.Variables.Add("PLASTIC_OBJECT", aclEx.SOTDescription);

            RepId repIdFinal = repId.Equals(RepId.Invalid) ?
                aclEx.RepId : repId;
            if (repIdFinal.Equals(RepId.Invalid))
                return;

            block.Variables.Add("PLASTIC_REPOSITORY_ID", repIdFinal.ToString());
        }

        /// <summary>
        /// Before-merge entry point with no MergeResult: null is passed unchanged to
        /// FillMergeVariables and FillMergeInput.
        /// </summary>
        internal static void RunBeforeMergeToTriggers(
            uint orgId,
            MergeSource source,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            RunBeforeMergeTriggers(
                orgId, source, null, trId, user, clientMachine, methodCall);
        }

        /// <summary>
        /// Merge triggers exist here only for the before phase. The merge variables come from
        /// MergeTriggerVariables, which uses the shared adapter for labels, changesets, branch
        /// infos and the server name; the input lines come from MergeTriggerInput.
        /// </summary>
        internal static void RunBeforeMergeTriggers(
            uint orgId,
            MergeSource source,
            MergeResult result,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.merge, EnumTriggerEventType.before,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, source.repInfo.Id));

            if (!HasAnyTrigger(triggers))
                return;

            string userName = GetUserName(orgId, user);

            Guid projectGuid = ResolveProjectGuid(orgId, source.repInfo);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                string.Empty, projectGuid, source.repInfo.Name, source.repInfo.GUID);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            MergeTriggerVariables.FillMergeVariables(
                orgId, source, result, block.Variables, trId,
                mMergeContributorExtendedInfo);

            MergeTriggerInput.FillMergeInput(result, block.Input);

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForBeforeMerge(
                source,
                ServerSettings.Get().GetFullServerForOrganization(orgId),
                userName);

            ExecuteServerSideTriggers(
                EnumTriggerEventType.before,
                triggers,
                block,
                humanReadableMessage,
                methodCall);
        }

        /// <summary>
        /// Treats null and empty alike, so every entry method can pass the query result without its
        /// own null check.
        /// </summary>
        internal static bool HasAnyTrigger(TriggerInfo[] triggers)
        {
            return triggers != null && triggers.Length != 0;
        }

        /// <summary>
        /// A project repository is its own project. Any other repository is resolved by name
        /// through the Module rules.
        /// </summary>
        private static Guid ResolveProjectGuid(uint orgId, RepositoryInfo repInfo)
        {
            if (repInfo.Type == RepositoryType.Project)
                return repInfo.GUID;

            return ResolveProjectGuid(orgId, repInfo.Name);
        }

        /// <summary>
        /// For a module name, reads the root repository named by Module.GetRootRepositoryName and
        /// returns its GUID only if it exists and is a project. Every other case gives Guid.Empty,
        /// which leaves the project variable out of the block.
        /// </summary>
        private static Guid ResolveProjectGuid(uint orgId, string repName)
        {
            if (!Module.IsModule(repName))
                return Guid.Empty;

            RepositoryInfo projectRepInfo = RepositoryQueryFactory.Get().
                GetRepositoryInfoByName(orgId, Module.GetRootRepositoryName(repName));

            if (projectRepInfo != null &&
                projectRepInfo.Type == RepositoryType.Project)
                return projectRepInfo.GUID;

            return Guid.Empty;
        }

        /// <summary>
        /// After a repository rename, rewrites the rep: filters of every trigger of that repository
        /// type. Any exception is logged and not rethrown, so callers never see it. Because the try
        /// wraps the whole loop, a failure on one trigger leaves the later triggers unchanged.
        /// </summary>
        internal static void UpdateRepositoryName(
            uint orgId, RepositoryInfo repInfo, string newRepName)
        {
            try
            {
                TriggerInfo[] triggers = DataQueryFactory.Get().GetAllTriggers(orgId, repInfo.Type);
                if (!HasAnyTrigger(triggers))
                    return;

                foreach (TriggerInfo trigger in triggers)
                    UpdateRepositoryNameInTriggerFilter(orgId, trigger,
                        repInfo.Name, newRepName);
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("TriggerManager").ErrorFormat(
                    "Failed to update the repository name from '{0}' to '{1}' on the triggers filters (orgId:{2}). Error: {3}{4}{5}",
                    repInfo.Name, newRepName, orgId, ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Replaces the shared client without taking mSyncLock and without disposing the previous
        /// instance.
        /// </summary>
        internal static void SetWebTriggerClientForTesting(IGetWebTriggerClient getWebTriggerClient)
        {
            mGetWebTriggerClient = getWebTriggerClient;
        }

        /// <summary>
        /// Disposes and clears the shared client under the lock, so the next trigger run creates a
        /// new one from the current configuration.
        /// </summary>
        internal static void ResetForTesting()
        {
            lock (mSyncLock)
            {
                mGetWebTriggerClient?.Dispose();
                mGetWebTriggerClient = null;
            }
        }

        /// <summary>
        /// A thin indirection over the object type query, used by both attribute paths.
        /// </summary>
        private static class RepObjectTypeRetriever
        {
            internal static ObjectType Get(uint orgId, RepId repId, long objid, Guid trId)
            {
                return DataQueryFactory.Get().GetObjectType(orgId, repId, objid, trId);
            }
        }

        /// <summary>
        /// Replaces the repository name in each rep: filter of one trigger. A filter matches when
        /// it is exactly rep:old or continues with '/'. So renaming core to engine turns
        /// rep:core/lib into rep:engine/lib and leaves rep:corex alone. The trigger is stored only
        /// when at least one filter changed.
        /// </summary>
        private static void UpdateRepositoryNameInTriggerFilter(
            uint orgId, TriggerInfo trigger, string oldRepName, string newRepName)
        {
            if (string.IsNullOrEmpty(trigger.Filter))
                return;

            List<string> individualFilters = FilterTrigger.GetIndividualFilters(trigger.Filter);

            bool repFilterMatched = false;
            string repFilter = $"rep:{oldRepName}";
            for (int i = 0; i < individualFilters.Count; i++)
            {
                string currentFilter = individualFilters[i];
                if (!currentFilter.StartsWith(repFilter))
                    continue;

                // The length test comes first, so the character index is read only when there is a
                // character after the prefix.
                if (currentFilter.Length == repFilter.Length ||
                    currentFilter[repFilter.Length] == '/')
                {
                    repFilterMatched = true;
                    string rest = currentFilter.Substring(repFilter.Length);
                    // The remainder after the old name, such as /lib, is kept unchanged.
                    individualFilters[i] = $"rep:{newRepName}{rest}";
                }
            }

            if (!repFilterMatched)
                return;

            trigger.Filter = FilterTrigger.JoinFilters(individualFilters);
            DataStoreFactory.Get().UpdateRepositoriesTrigger(orgId, trigger);
        }

        /// <summary>
        /// Shared path for single-field edits: it queries the edit triggers, loads the stored
        /// review, lets the callback fill actions from the old state, then runs the edit triggers.
        /// Having no triggers or a missing review ends the call.
        /// </summary>
        private static void RunEditReviewTriggersWithAction(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepId repId,
            long reviewId,
            string timelineCommentText,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall,
            Action<ReviewInfo, List<string>, List<string>> addReviewAction)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                orgId, EnumTriggerType.editreview, eventtype,
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId));

            if (!HasAnyTrigger(triggers))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(orgId, repId);
            ReviewInfo reviewInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);
            if (reviewInfo == null)
                return;

            List<string> actions = new List<string>();
            List<string> actionsInfo = new List<string>();

            // The callback may add nothing, for example when the old and new status match; the
            // triggers still run, with empty action variables.
            addReviewAction(reviewInfo, actions, actionsInfo);

            RunEditReviewTriggers(
                orgId, eventtype, repId, triggers, repInfo, reviewInfo, actions, actionsInfo,
                timelineCommentText, trId, user, clientMachine, methodCall);
        }

        /// <summary>
        /// Common last step for every review edit; callers have already confirmed that triggers
        /// exist. The comment action is Created when timelineCommentText is non-empty and an empty
        /// string otherwise.
        /// </summary>
        private static void RunEditReviewTriggers(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepId repId,
            TriggerInfo[] triggers,
            RepositoryInfo repInfo,
            ReviewInfo reviewInfo,
            List<string> actions,
            List<string> actionsInfo,
            string timelineCommentText,
            Guid trId,
            SEID user,
            string clientMachine,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            string userName = GetUserName(orgId, user);

            TriggerExecutionBlock block = BuildEditReviewTriggerExecutionBlock(
                orgId, repInfo.Name, repInfo.GUID, reviewInfo,
                actions, actionsInfo,
                timelineCommentText,
                string.IsNullOrEmpty(timelineCommentText) ? string.Empty : "Created",
                trId, userName, clientMachine);

            if (eventtype == EnumTriggerEventType.after)
                AddReviewSubscribersBlock(orgId, repId, reviewInfo, block);

            HumanReadableMessage humanReadableMessage = TriggerMessage.ForEditReview(
                orgId, eventtype, repInfo, reviewInfo, block, userName);

            ExecuteServerSideTriggers(
                eventtype, triggers, block, humanReadableMessage, methodCall);
        }

        /// <summary>
        /// Fills the review variables. The id is omitted when it is -1, and the assignee and
        /// reviewers are added only when present. A branch target is shown by its branch name,
        /// while any other target type is shown by its id with the type changeset. Merge request
        /// status and destination are added only for merge requests.
        /// </summary>
        private static void AddReviewVariableBlock(
            uint orgId, TriggerExecutionBlock block,
            ReviewInfo reviewInfo, Guid trId)
        {
            if (reviewInfo.Id != -1)
                block.Variables.Add("PLASTIC_REVIEW_ID", reviewInfo.Id.ToString());

            block.Variables.Add("PLASTIC_REVIEW_TITLE", reviewInfo.Title);
            block.Variables.Add("PLASTIC_REVIEW_STATUS", GetStatusNameFromId(reviewInfo.StatusId));
            block.Variables.Add(
                "PLASTIC_REVIEW_OWNER", SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(reviewInfo.Owner));

            if (reviewInfo.Assignee != null)
            {
                block.Variables.Add(
                    "PLASTIC_REVIEW_ASSIGNEE", SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(reviewInfo.Assignee));
            }

            // Reviewers are joined with ';' as name:status pairs, for example
            // userA:Reviewed;userB:Under review.
            if (reviewInfo.Reviewers != null && reviewInfo.Reviewers.Count > 0)
            {
                block.Variables.Add(
                    "PLASTIC_REVIEW_REVIEWERS",
                    string.Join(";", BuildReviewersList(orgId, reviewInfo.Reviewers)));
            }

            // Every target type other than Branch is labelled changeset.
            if (reviewInfo.TargetType == ObjectType.Branch)
            {
                block.Variables.Add("PLASTIC_REVIEW_TARGET_TYPE", "branch");
                block.Variables.Add(
                    "PLASTIC_REVIEW_TARGET",
                    BranchHandler.DoGetBranchInfo(
                        orgId, reviewInfo.RepId, reviewInfo.TargetId, trId).Name);
            }
            else
            {
                block.Variables.Add("PLASTIC_REVIEW_TARGET_TYPE", "changeset");
                block.Variables.Add("PLASTIC_REVIEW_TARGET", reviewInfo.TargetId.ToString());
            }

            block.Variables.Add("PLASTIC_REVIEW_COMMENTS_COUNT", reviewInfo.CommentsCount.ToString());
            block.Variables.Add("PLASTIC_REVIEW_USER_COMMENTS_COUNT", reviewInfo.UserCommentsCount.ToString());
            block.Variables.Add(
                "PLASTIC_REVIEW_UNRESOLVED_CHANGES_COUNT", reviewInfo.UnresolvedChangesCount.ToString());
            block.Variables.Add(
                "PLASTIC_REVIEW_UNANSWERED_QUESTIONS_COUNT", reviewInfo.UnansweredQuestionsCount.ToString());

            if (!reviewInfo.IsMergeRequest)
                return;

            block.Variables.Add(
                "PLASTIC_MERGE_REQUEST_STATUS", reviewInfo.MergeRequestStatus.ToString());
            // The destination branch is read by id within trId, and only its Name is exposed.
            block.Variables.Add(
                "PLASTIC_MERGE_REQUEST_DESTINATION",
                BranchHandler.DoGetBranchInfo(
                    orgId, reviewInfo.RepId, reviewInfo.MergeDestinationBranchId, trId).Name);
        }

        /// <summary>
        /// Generates a list of reviewers with a status, formatted like an actions information entry.
        /// </summary>
        /// <remarks>
        /// The format of each element of the list will be: <code>reviewerLogin:reviewerStatus</code>
        /// </remarks>
        /// <returns>A list of reviewers with a status, formatted like an actions information entry.</returns>
        private static List<string> BuildReviewersList(uint orgId, List<CodeReviewerInfo> reviewers)
        {
            List<string> result = new List<string>();
            foreach (CodeReviewerInfo reviewer in reviewers)
            {
                string reviewerName = SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(reviewer.Reviewer);
                result.Add(
                    string.Format("{0}:{1}", reviewerName, GetStatusNameFromId((byte)reviewer.Status)));
            }

            return result;
        }

        /// <summary>
        /// Both lists are joined with ';' and stay index-aligned. The actions edit title and edit
        /// status, with the info 'New' and Under review-&gt;Reviewed, give edit title;edit status
        /// and 'New';Under review-&gt;Reviewed. A null actions list gives empty strings for both
        /// variables.
        /// </summary>
        private static void AddReviewActionVariablesBlock(
            TriggerExecutionBlock block,
            List<string> actions,
            List<string> actionsInfo)
        {
            block.Variables.Add(
                "PLASTIC_REVIEW_ACTION", actions == null ? string.Empty : string.Join(';', actions));
            block.Variables.Add(
                "PLASTIC_REVIEW_ACTION_INFO", actions == null ? string.Empty : string.Join(';', actionsInfo));
        }

        private static void AddReviewActionForEditTitle(
            string newTitle,
            List<string> actions,
            List<string> actionsInfo)
        {
            actions.Add("edit title");
            // The title is wrapped in single quotes, for example 'Fix login'.
            actionsInfo.Add("'" + newTitle + "'");
        }

        private static void AddReviewActionForEditMergeRequestStatus(
            MergeRequestStatus oldStatus,
            MergeRequestStatus newStatus,
            List<string> actions,
            List<string> actionsInfo)
        {
            // An unchanged status adds no action. Otherwise the info reads old->new, using the
            // enum names.
            if (oldStatus == newStatus)
                return;

            actions.Add("edit merge request status");
            actionsInfo.Add($"{oldStatus}->{newStatus}");
        }

        private static void AddReviewActionForEditMergeRequestDestinationBranch(
            uint orgId,
            RepId repId,
            long oldMergeDestinationBranchId,
            long newMergeDestinationBranchId,
            Guid trId,
            List<string> actions,
            List<string> actionsInfo)
        {
            // Ids are compared first, to avoid two name lookups. Names are then compared as well,
            // so two ids with the same full name add no action.
            if (oldMergeDestinationBranchId == newMergeDestinationBranchId)
                return;

            string oldMergeDestinationBranchName =
                DataQueryFactory.Get().GetFullBranchName(orgId, repId, oldMergeDestinationBranchId);
            string newMergeDestinationBranchName =
                DataQueryFactory.Get().GetFullBranchName(orgId, repId, newMergeDestinationBranchId);
            if (oldMergeDestinationBranchName == newMergeDestinationBranchName)
                return;

            actions.Add("edit merge request destination branch");
            actionsInfo.Add(
                oldMergeDestinationBranchName + "->" + newMergeDestinationBranchName);
        }

        private static void AddReviewActionForEditStatus(
            int oldStatus,
            int newStatus,
            List<string> actions,
            List<string> actionsInfo)
        {
            // Status ids are named by GetStatusNameFromId; for example, 0 to 1 gives Under
            // review->Reviewed.
            if (oldStatus == newStatus)
                return;

            actions.Add("edit status");
            actionsInfo.Add(GetStatusNameFromId(oldStatus) + "->" + GetStatusNameFromId(newStatus));
        }

        private static void AddReviewActionForEditAssignee(
            uint orgId,
            SEID oldAssignee,
            SEID newAssignee,
            List<string> actions,
            List<string> actionsInfo)
        {
            // The same reference, including both being null, means no change. Equals then catches
            // distinct but equal SEIDs. Finally the resolved names are compared, so two SEIDs with
            // the same name add nothing.
            if (oldAssignee == newAssignee)
                return;

            if (oldAssignee != null && oldAssignee.Equals(newAssignee))
                return;

            var nameResolver = SecurityFactory.GetNameFromSeid(orgId);
            string oldAssigneeName = nameResolver.GetNameFromSeid(oldAssignee) ?? string.Empty;
            string newAssigneeName = nameResolver.GetNameFromSeid(newAssignee) ?? string.Empty;

            if (oldAssigneeName == newAssigneeName)
                return;

            actions.Add("edit assignee");
            actionsInfo.Add(oldAssigneeName + "->" + newAssigneeName);
        }

        private static void AddReviewCommentVariablesBlock(
            TriggerExecutionBlock block,
            string commentText,
            string commentAction)
        {
            block.Variables.Add(
                "PLASTIC_REVIEW_COMMENT_ACTION", commentAction);
            block.Variables.Add(
                "PLASTIC_REVIEW_COMMENT", commentText);
        }

        /// <summary>
        /// 0 is Under review and 1 is Reviewed; every other value, including negatives, is Rework
        /// required.
        /// </summary>
        private static string GetStatusNameFromId(int statusId)
        {
            if (statusId == 0)
                return "Under review";
            if (statusId == 1)
                return "Reviewed";
            return "Rework required";
        }

        private static string BuildBranchSpec(
            BranchInfo brInfo,
            RepositoryInfo repInfo)
        {
            return brInfo.BranchName + "@rep:" + repInfo.GetRepSpec().ToString();
        }

        /// <summary>
        /// Gives rep:name@server, for example rep:core@srv:8087.
        /// </summary>
        private static string BuildRepSourceSpec(ReplicationSourceInfo repSourceInfo)
        {
            return "rep:" + repSourceInfo.RepositoryName + "@" + repSourceInfo.Server;
        }

        /// <summary>
        /// Every entry method that loads a repository by id goes through here. A missing repository
        /// throws REP_NOT_FOUND, and the returned info has this organization's full server set as
        /// its explicitly resolved server.
        /// </summary>
        private static RepositoryInfo GetRepositoryInfo(uint orgId, RepId repId)
        {
            RepositoryInfo repInfo = RepositoryQueryFactory.
                Get().GetRepositoryInfo(orgId, repId);

            if (repInfo == null)
                throw new CmException("REP_NOT_FOUND", repId);

            repInfo.SetExplicitResolvedServer(
                ServerSettings.Get().GetFullServerForOrganization(orgId));
            return repInfo;
        }

        /// <summary>
        /// Produces one line per item, in the form
        /// path#br:branch;changeset:id@rep:name@repserver:server. For example:
        /// /src/a.cs#br:/main;changeset:12@rep:core@repserver:srv:8087. A null or empty list gives
        /// an empty list.
        /// </summary>
        private static List<string> GetInputLinesFromAddedItems(
            string repositoryName,
            string server,
            List<ChangedItem> changedItems)
        {
            List<string> inputLines = new List<string>();

            if (changedItems == null ||
                changedItems.Count == 0)
                return inputLines;

            foreach (ChangedItem changedItem in changedItems)
            {
                inputLines.Add(string.Format(
                    "{0}#br:{1};" +
                    "changeset:{2}@" +
                    "rep:{3}@repserver:{4}",
                    changedItem.Path,
                    changedItem.FullBranchName,
                    changedItem.ChangesetId,
                    repositoryName,
                    server));
            }

            return inputLines;
        }

        /// <summary>
        /// Produces one line per item, starting with a two-letter change code, the quoted path and
        /// the item kind. A move prints its source and destination joined by -&gt;, and both halves
        /// end with the same rep and repserver. A null or empty list gives an empty list.
        /// </summary>
        private static List<string> GetInputLinesFromChangedItems(
            string repositoryName,
            string server,
            List<ChangedItem> changedItems)
        {
            List<string> inputLines = new List<string>();

            if (changedItems == null ||
                changedItems.Count == 0)
                return inputLines;

            foreach (ChangedItem changedItem in changedItems)
            {
                // Added is AD, Deleted DE and Moved MV; any other change kind is reported as CH.
                string changeType =
                    changedItem.ChangeType == ChangedItem.ChangeKind.Added ? "AD" :
                    changedItem.ChangeType == ChangedItem.ChangeKind.Deleted ? "DE" :
                    changedItem.ChangeType == ChangedItem.ChangeKind.Moved ? "MV" : "CH";

                // Everything that is not a directory is reported as FILE.
                string itemType =
                    changedItem.ItemType == ChangedItem.ItemKind.Directory ?
                    "DIR" : "FILE";

                // A non-move line looks like CH "/src/a.cs"
                // FILE#br:/main;changeset:12@rep:core@repserver:srv.
                if (changedItem.ChangeType != ChangedItem.ChangeKind.Moved)
                {
                    inputLines.Add(string.Format(
                        "{0} \"{1}\" {2}#br:{3};" +
                        "changeset:{4}@" +
                        "rep:{5}@repserver:{6}",
                        changeType,
                        changedItem.Path,
                        itemType,
                        changedItem.FullBranchName,
                        changedItem.ChangesetId,
                        repositoryName,
                        server));
                    continue;
                }

                // The item kind {2} and the repository parts {5} and {6} are reused in both
                // halves. For example: MV "/a.cs"
                // FILE#br:/main;changeset:11@rep:core@repserver:srv->"/b.cs"
                // FILE#br:/main;changeset:12@rep:core@repserver:srv.
                inputLines.Add(string.Format(
                    "{0} \"{1}\" {2}#br:{3};" +
                    "changeset:{4}@" +
                    "rep:{5}@repserver:{6}" +
                    "->" +
                    "\"{7}\" {2}#br:{8};" +
                    "changeset:{9}@" +
                    "rep:{5}@repserver:{6}",
                    changeType,
                    changedItem.SourcePath,
                    itemType,
                    changedItem.SourceFullBranchName,
                    changedItem.SourceChangesetId,
                    repositoryName,
                    server,
                    changedItem.Path,
                    changedItem.FullBranchName,
                    changedItem.ChangesetId));
            }

            return inputLines;
        }

        /// <summary>
        /// A branch id of -1 is reported as a shelve, and the value is the lowercase string true or
        /// false.
        /// </summary>
        private static string IsShelve(long brId)
        {
            if (brId == -1)
                return "true";

            return "false";
        }

        /// <summary>
        /// Returns an empty string for an unknown branch, so check-in triggers still run with empty
        /// branch variables.
        /// </summary>
        private static string GetBranchName(uint orgId, RepId repId, long brId, Guid trId)
        {
            BranchInfo brInfo = BranchHandler.DoGetBranchInfo(orgId, repId, brId, trId);

            if (brInfo == null)
                return string.Empty;

            return brInfo.Name;
        }

        /// <summary>
        /// Returns the text after the last '/'. For example, /main/task42 gives task42 and /main
        /// gives main. A name without '/' is returned whole, a trailing '/' gives an empty string,
        /// and null input throws.
        /// </summary>
        private static string GetChildBranchNameFromFullBranchName(string fullBrName)
        {
            int index = fullBrName.LastIndexOf('/');
            if (index < 0)
                return fullBrName;

            return fullBrName.Substring(index + 1);
        }

        /// <summary>
        /// Adds the variables every trigger receives. It reads RepositoryName, ProjectGuid and
        /// RepositoryGuid from the block, so it must run after the block is constructed. An empty
        /// repository name becomes (UNDEFINED_REPOSITORY_NAME), and an empty GUID leaves its
        /// variable out. Configured trigger variables from ServerConf go into the separate
        /// TriggerVariables collection, not into Variables.
        /// </summary>
        private static void AddStandardVariableBlock(
            uint orgId,
            TriggerExecutionBlock block,
            string userName,
            string clientMachine)
        {
            block.Variables.Add("PLASTIC_USER", userName);

            block.Variables.Add("PLASTIC_CLIENTMACHINE", clientMachine);

            block.Variables.Add("PLASTIC_SERVER",
                ServerSettings.Get().GetFullServerForOrganization(orgId));

            string repName = string.IsNullOrEmpty(block.RepositoryName) ?
                "(UNDEFINED_REPOSITORY_NAME)" : block.RepositoryName;

            block.Variables.Add("PLASTIC_REPOSITORY_NAME", repName);

            if (block.ProjectGuid != Guid.Empty)
                block.Variables.Add("PLASTIC_PROJECT_GUID", block.ProjectGuid.ToString());

            if (block.RepositoryGuid != Guid.Empty)
                block.Variables.Add("PLASTIC_REPOSITORY_GUID", block.RepositoryGuid.ToString());

            // Returning when no trigger variables are configured leaves TriggerVariables exactly
            // as the constructor created it.
            TriggerVariable[] packageVariables =
                ServerConf.Get().GetTriggerVariables();

            if (packageVariables == null ||
                packageVariables.Length == 0)
            {
                return;
            }

            foreach (TriggerVariable packageVariable in packageVariables)
                block.TriggerVariables.Add(
                    packageVariable.name, packageVariable.value);
        }

        /// <summary>
        /// A null user yields an empty name without any lookup.
        /// </summary>
        private static string GetUserName(uint orgId, SEID user)
        {
            if (user == null)
                return string.Empty;

            return SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(user);
        }

        /// <summary>
        /// Chooses the input format by phase. The after phase lists each stored realization with
        /// its value; the before phase pairs each object's stored value with its requested new
        /// value.
        /// </summary>
        private static List<string> GetAttributeTriggerInputInfo(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepId repId,
            string attName,
            IList<AttributeRealizationInfo> attrealizations,
            long[] objectIds,
            string[] attributeValues,
            Guid trId)
        {
            List<string> info = new List<string>();

            if (eventtype == EnumTriggerEventType.after)
            {
                return GetAfterTriggerAttributeInfo(orgId, repId, attrealizations, info, trId);
            }

            return GetBeforeTriggerAttributeInfo(orgId, repId, attName, attrealizations, objectIds, attributeValues, info, trId);
        }

        /// <summary>
        /// Builds one line per object id, in the form source attribute:"name" oldvalue:"old"
        /// newvalue:"new". Old values come from realizations keyed by source object id, and new
        /// values from the arrays by index; either is empty when missing. For example, object 5
        /// with stored value open and requested value done gives br:task42 attribute:"status"
        /// oldvalue:"open" newvalue:"done".
        /// </summary>
        private static List<string> GetBeforeTriggerAttributeInfo(
            uint orgId,
            RepId repId,
            string attName,
            IList<AttributeRealizationInfo> attrealizations,
            long[] objectIds,
            string[] attributeValues,
            List<string> info,
            Guid trId)
        {
            Dictionary<long, string> attributeToObjectIdValue = new Dictionary<long, string>();
            Dictionary<long, string> attributeRealizationObjectValues = new Dictionary<long, string>();
            // attributeValues must be at least as long as objectIds. A repeated object id, or a
            // repeated realization source id, makes Dictionary.Add throw ArgumentException.
            for (int i = 0; i < objectIds.Length; i++)
            {
                attributeToObjectIdValue.Add(objectIds[i], attributeValues[i]);
            }

            foreach (AttributeRealizationInfo realization in attrealizations)
            {
                // Null realizations are skipped, so those objects get an empty old value.
                if (realization != null)
                {
                    attributeRealizationObjectValues.Add(realization.SourceObject.Id, realization.Value);
                }
            }

            for (int i = 0; i < objectIds.Length; i++)
            {
                string newValue = string.Empty;
                string oldValue = string.Empty;
                if (attributeToObjectIdValue.ContainsKey(objectIds[i]))
                {
                    newValue = attributeToObjectIdValue[objectIds[i]];
                }

                if (attributeRealizationObjectValues.ContainsKey(objectIds[i]))
                {
                    oldValue = attributeRealizationObjectValues[objectIds[i]];
                }

                info.Add(string.Format("{0} attribute:\"{1}\" oldvalue:\"{2}\" newvalue:\"{3}\""
                    , GetAttributeSourceInfo(orgId, repId
                        , RepObjectTypeRetriever.Get(orgId, repId, objectIds[i], trId), objectIds[i], trId)
                    , attName, oldValue, newValue));
        }
            return info;
        }

        /// <summary>
        /// Produces one line per realization, for example cs:12 attribute:"status" value:"done".
        /// The object ids passed in are not used; only the realizations found are listed.
        /// </summary>
        private static List<string> GetAfterTriggerAttributeInfo(
            uint orgId,
            RepId repId,
            IList<AttributeRealizationInfo> attrealizations,
            List<string> info,
            Guid trId)
        {
            foreach (AttributeRealizationInfo attrealization in attrealizations)
            {
                info.Add(string.Format("{0} attribute:\"{1}\" value:\"{2}\""
                    , GetAttributeSourceInfo(orgId, repId, RepObjectTypeRetriever.Get(orgId
                        , repId, attrealization.SourceObject.Id, trId), attrealization.SourceObject.Id , trId)
                    , attrealization.AttributeName, attrealization.Value));
            }
            return info;
        }

        /// <summary>
        /// Builds the source text by object type: br: followed by BranchName, cs: followed by the
        /// changeset number found by object id, or lb: followed by the label name. Any other type
        /// gives an empty string, which GetObjectInfoFromAttribute skips.
        /// </summary>
        private static string GetAttributeSourceInfo(uint orgId, RepId repId, ObjectType type, long id, Guid trId)
        {
            string result = string.Empty;

            switch (type)
            {
                case ObjectType.Branch:
                    BranchInfo brInfo = BranchHandler.DoGetBranchInfo(orgId, repId, id, trId);
                    result = branchPrefix + brInfo.BranchName;
                    break;

                case ObjectType.ChangeSet:
                    ChangesetInfo chsetInfo = DataQueryFactory.Get().FindChangesetByObjectId(orgId, repId, id);
                    result = csetPrefix + chsetInfo.ChangesetId.ToString();
                    break;

                case ObjectType.Marker:
                    MarkerInfo mkrInfo = DataQueryFactory.Get().FindMarkerById(orgId, repId, id);
                    result = labelPrefix + mkrInfo.Name;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Builds the common block for review edits and comments: standard variables, review
        /// variables, action variables and comment variables, in that order. The block's object
        /// name is the review title.
        /// </summary>
        private static TriggerExecutionBlock BuildEditReviewTriggerExecutionBlock(
            uint orgId,
            string repName,
            Guid repGuid,
            ReviewInfo editedReviewInfo,
            List<string> reviewActions,
            List<string> reviewActionsInfo,
            string commentText,
            string commentAction,
            Guid trId,
            string userName,
            string clientMachine)
        {
            Guid projectGuid = ResolveProjectGuid(orgId, repName);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                editedReviewInfo.Title, projectGuid,
                repName, repGuid);

            AddStandardVariableBlock(orgId, block, userName, clientMachine);

            AddReviewVariableBlock(orgId, block, editedReviewInfo, trId);

            AddReviewActionVariablesBlock(block, reviewActions, reviewActionsInfo);

            AddReviewCommentVariablesBlock(block, commentText, commentAction);

            return block;
        }

        /// <summary>
        /// Runs the triggers with the configured timeout converted from seconds to milliseconds, so
        /// 30 becomes 30000; zero or negative values pass through unchanged. The method call's
        /// status is switched to Trigger for the run and restored in finally, so the original
        /// status comes back even if a trigger throws. A null methodCall skips the status handling.
        /// </summary>
        private static void ExecuteServerSideTriggers(
            EnumTriggerEventType eventType,
            TriggerInfo[] triggers,
            TriggerExecutionBlock block,
            HumanReadableMessage humanReadableMessage,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            int timeout = ServerConf.Get().TriggerProcessTimeoutSeconds();
            if (timeout > 0)
                timeout *= 1000;

            PlasticPipe.Server.PlasticMethodCall.Status currentMethodCallStatus =
                methodCall == null ?
                    PlasticPipe.Server.PlasticMethodCall.Status.None :
                    methodCall.GetStatus();
            try
            {
                if (methodCall != null)
                    methodCall.SetStatus(PlasticPipe.Server.PlasticMethodCall.Status.Trigger);

                TriggerRunner.ExecuteServerSideTriggers(
                    eventType, triggers, block, timeout,
                    CalculateRunByForServerTrigger(),
                    GetOrCreateWebTriggerClient(),
                    humanReadableMessage);
            }
            finally
            {
                if (methodCall != null)
                    methodCall.SetStatus(currentMethodCallStatus);
            }
        }

        /// <summary>
        /// Three modes: Server when IsCloud2 is off, CloudServer when it is on but regular triggers
        /// are disabled, and CloudServerWithRegularTriggers when both settings are on.
        /// </summary>
        private static TriggerRunner.RunBy CalculateRunByForServerTrigger()
        {
            if (!ServerConf.Get().IsCloud2())
                return TriggerRunner.RunBy.Server;

            if (!ServerConf.Get().EnableRegularTriggersInCloudServer())
                return TriggerRunner.RunBy.CloudServer;

            return TriggerRunner.RunBy.CloudServerWithRegularTriggers;
        }

        /// <summary>
        /// Double-checked lazy creation: the unlocked read serves the common case, and the second
        /// check under the lock stops two threads from each creating a client. The configuration is
        /// read once, at creation; later changes apply only after ResetForTesting clears the
        /// instance.
        /// </summary>
        private static IGetWebTriggerClient GetOrCreateWebTriggerClient()
        {
            if (mGetWebTriggerClient != null)
                return mGetWebTriggerClient;

            lock (mSyncLock)
            {
                if (mGetWebTriggerClient != null)
                    return mGetWebTriggerClient;

                mGetWebTriggerClient = new GetServerWebTriggerClient(
                    ServerConf.Get().IsCloud2(),
                    AllowedInternalNetworks.Parse(
                        ServerConf.Get().GetWebTriggerAllowedInternalNetworksInCloudServer()));

                return mGetWebTriggerClient;
            }
        }

        /// <summary>
        /// Gives MergeTriggerVariables the labels, changesets by number, branch infos and server
        /// name from the data layer, all read on demand by each call.
        /// </summary>
        private class MergeContributorExtendedInfo :
            MergeTriggerVariables.IContributorExtendedInfo
        {
            List<MarkerInfo> MergeTriggerVariables.IContributorExtendedInfo.GetLabels(
                uint orgId, RepId repId)
            {
                return DataQueryFactory.Get().
                    GetMarkerList(orgId, repId);
            }

            List<ChangesetInfo> MergeTriggerVariables.IContributorExtendedInfo.GetChangesetsInfo(
                uint orgId, RepId repId, List<long> csetIds)
            {
                return DataQueryFactory.Get().
                    FindChangesetsByNumber(orgId, repId, csetIds);
            }

            List<BranchInfo> MergeTriggerVariables.IContributorExtendedInfo.GetBranchInfos(
                uint orgId, RepId repId, List<long> brIds, Guid trId)
            {
                return DataQueryFactory.Get().
                    GetBranchInfos(orgId, repId, brIds, trId);
            }

            string MergeTriggerVariables.IContributorExtendedInfo.GetFullServerForOrganization(
                uint orgId)
            {
                return ServerSettings.Get().
                    GetFullServerForOrganization(orgId);
            }
        }
    }
}
