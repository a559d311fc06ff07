/*
 * Builds the HumanReadableMessage objects that describe server trigger events before or after they
 * happen: branches, labels, attributes, code reviews, repositories, replication, added items,
 * check-ins, security and merges. Each For method copies its event arguments into message fields,
 * sets IsAfterAction from the event type or to a fixed value, and gets the server display name
 * from GetPrettyServerName. Some messages also carry links. Branch, label and changeset links are
 * built from a RepositorySpec through GetDiffPlasticLink. Review messages carry a desktop link,
 * its HTTP form, and a dashboard link that needs an organization parsed from the server and a
 * project GUID looked up from the root repository.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Triggers;
using Codice.Client.Common;
using static PlasticGui.UnityUrl;

namespace Codice.CM.Server
{
    internal static class TriggerMessage
    {
        /// <summary>
        /// PlasticLink holds a branch link only for the after event; for the before event it is the
        /// empty string. brInfo is dereferenced, so it must not be null.
        /// </summary>
        internal static HumanReadableMessage ForCreateBranch(
            EnumTriggerEventType eventtype,
            BranchInfo brInfo,
            string repositoryName,
            string server,
            string user)
        {
            bool isAfter = eventtype == EnumTriggerEventType.after;

            return new HumanReadableMessage
            {
                Action = EnumTriggerType.mkbranch,
                Author = user,
                Branch = brInfo.BranchName,
                Comment = brInfo.Comment,
                Repository = repositoryName,
                Server = GetPrettyServerName(server, repositoryName),
                IsAfterAction = isAfter,
                PlasticLink = isAfter ? GenerateBranchLink(server, repositoryName, brInfo.BranchName) : string.Empty
            };
        }

        /// <summary>
        /// Uses the same before/after link rule as ForCreateBranch, but links to the label by its
        /// name. The label is reported through ItemName, and the changeset it is applied to comes
        /// from csetInfo, which must not be null.
        /// </summary>
        internal static HumanReadableMessage ForCreateMarker(
            EnumTriggerEventType eventtype,
            MarkerInfo mkInfo,
            string repName,
            ChangesetInfo csetInfo,
            string server,
            string user)
        {
            bool isAfter = eventtype == EnumTriggerEventType.after;

            return new HumanReadableMessage
            {
                Action = EnumTriggerType.mklabel,
                Author = user,
                Changeset = csetInfo.ChangesetId,
                Comment = mkInfo.Comment,
                ItemName = mkInfo.Name,
                Repository = repName,
                Server = GetPrettyServerName(server, repName),
                IsAfterAction = isAfter,
                PlasticLink = isAfter ? GenerateLabelLink(server, repName, mkInfo.Name) : string.Empty
            };
        }

        /// <summary>
        /// Attribute messages set no link; the attribute name goes into ItemName and its comment
        /// into Comment.
        /// </summary>
        internal static HumanReadableMessage ForCreateAttribute(
            EnumTriggerEventType eventtype,
            AttributeInfo attInfo,
            string repName,
            string user,
            string server)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.mkatt,
                Author = user,
                Comment = attInfo.Comment,
                ItemName = attInfo.Name,
                Repository = repName,
                Server = GetPrettyServerName(server, repName),
                IsAfterAction = eventtype == EnumTriggerEventType.after,
            };
        }

        /// <summary>
        /// The new attribute values are joined with single spaces into Comment, so ["high",
        /// "urgent"] becomes "high urgent". An empty array gives an empty comment, and a null array
        /// makes string.Join throw.
        /// </summary>
        internal static HumanReadableMessage ForChangeAttributeValue(
            EnumTriggerEventType eventtype,
            string[] attributeValues,
            string repName,
            AttributeInfo attInfo,
            string server,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.chattvalue,
                Author = user,
                Comment = string.Join(" ", attributeValues),
                Repository = repName,
                ItemName = attInfo.Name,
                Server = GetPrettyServerName(server, repName),
                IsAfterAction = eventtype == EnumTriggerEventType.after,
            };
        }

        internal static HumanReadableMessage ForRemoveChangeset(
            EnumTriggerEventType eventtype,
            ChangesetInfo changesetInfo,
            string repName,
            BranchInfo branchInfo,
            string server,
            string user)
        {
            // branchInfo may be null here. In that case the branch name and comment are empty and
            // the link below is built for an empty branch name.
            string branchName = branchInfo == null ? string.Empty : branchInfo.BranchName;
            // Comment comes from the branch, not from the changeset being removed.
            string comment = branchInfo == null ? string.Empty : branchInfo.Comment;

            // Unlike ForCreateBranch, the branch link is set for both the before and the after
            // event.
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.rmchangeset,
                Author = user,
                Branch = branchName,
                Changeset = changesetInfo.ChangesetId,
                Comment = comment,
                Repository = repName,
                Server = GetPrettyServerName(server, repName),
                IsAfterAction = eventtype == EnumTriggerEventType.after,
                PlasticLink = GenerateBranchLink(server, repName, branchName),
            };
        }

        /// <summary>
        /// The link points at the removed branch for both before and after events.
        /// </summary>
        internal static HumanReadableMessage ForRemoveBranch(
            EnumTriggerEventType eventtype,
            BranchInfo branchInfo,
            string repName,
            string server,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.rmbranch,
                Author = user,
                Branch = branchInfo.BranchName,
                Comment = branchInfo.Comment,
                Repository = repName,
                Server = GetPrettyServerName(server, repName),
                IsAfterAction = eventtype == EnumTriggerEventType.after,
                PlasticLink = GenerateBranchLink(server, repName, branchInfo.BranchName),
            };
        }

        internal static HumanReadableMessage ForMoveBranch(
            EnumTriggerEventType eventtype,
            BranchInfo branchInfo,
            string newName,
            string repName,
            string server,
            string user)
        {
            bool isAfter = eventtype == EnumTriggerEventType.after;
            // After the move, the link uses newName; before it, the link uses branchInfo.Name. The
            // Branch field below always reports branchInfo.BranchName.
            string nameForLink = isAfter ? newName : branchInfo.Name;

            return new HumanReadableMessage
            {
                Action = EnumTriggerType.mvbranch,
                Author = user,
                Branch = branchInfo.BranchName,
                Comment = branchInfo.Comment,
                Repository = repName,
                Server = GetPrettyServerName(server, repName),
                IsAfterAction = isAfter,
                PlasticLink = GenerateBranchLink(server, repName, nameForLink)
            };
        }

        /// <summary>
        /// The link points at the changeset the label is on, not at the label itself, and it is set
        /// for both events.
        /// </summary>
        internal static HumanReadableMessage ForRemoveLabel(
            EnumTriggerEventType eventtype,
            MarkerInfo labelInfo,
            string repName,
            ChangesetInfo csetInfo,
            string server,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.rmlabel,
                Author = user,
                Comment = labelInfo.Comment,
                ItemName = labelInfo.Name,
                Repository = repName,
                Changeset = csetInfo.ChangesetId,
                Server = GetPrettyServerName(server, repName),
                IsAfterAction = eventtype == EnumTriggerEventType.after,
                PlasticLink = GenerateChangesetLink(server, repName, csetInfo.ChangesetId)
            };
        }

        internal static HumanReadableMessage ForRemoveAttribute(
            EnumTriggerEventType eventtype,
            AttributeInfo attributeInfo,
            string repName,
            string server,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.rmattribute,
                Author = user,
                Comment = attributeInfo.Comment,
                ItemName = attributeInfo.Name,
                Repository = repName,
                Server = GetPrettyServerName(server, repName),
                IsAfterAction = eventtype == EnumTriggerEventType.after,
            };
        }

        /// <summary>
        /// Branch holds the review's TargetId as text and ReviewTarget holds the name of its target
        /// type. All three links are built from repInfo and the review id.
        /// </summary>
        internal static HumanReadableMessage ForCreateReview(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepositoryInfo repInfo,
            ReviewInfo reviewInfo,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.mkreview,
                Author = user,
                Branch = reviewInfo.TargetId.ToString(),
                ItemName = reviewInfo.Title,
                ReviewTarget = reviewInfo.TargetType.ToString(),
                Repository = repInfo.Name,
                Server = GetPrettyServerName(repInfo.Server, repInfo.Name),
                IsAfterAction = eventtype == EnumTriggerEventType.after,
                PlasticLink = GenerateDesktopReviewLink(repInfo, reviewInfo.Id, reviewInfo.IsMergeRequest),
                DesktopHttpLink = GenerateDesktopHttpReviewLink(repInfo, reviewInfo.Id, reviewInfo.IsMergeRequest),
                DashboardLink = GenerateDashboardReviewLink(orgId, repInfo, reviewInfo.Id),
            };
        }

        internal static HumanReadableMessage ForEditReview(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepositoryInfo repInfo,
            ReviewInfo reviewInfo,
            TriggerExecutionBlock block,
            string user)
        {
            // The status is the Value of the first block variable whose key starts with
            // "PLASTIC_REVIEW_STATUS", so the order of Variables decides which one wins if several
            // match. If none match, FirstOrDefault gives a default entry and its Value is used.
            string comment = block.Variables.FirstOrDefault(variable =>
                variable.Key.StartsWith("PLASTIC_REVIEW_STATUS")).Value;

            return new HumanReadableMessage
            {
                Action = EnumTriggerType.editreview,
                Author = user,
                Branch = reviewInfo.TargetId.ToString(),
                ReviewTarget = reviewInfo.TargetType.ToString(),
                ItemName = reviewInfo.Title,
                Comment = comment,
                Repository = repInfo.Name,
                Server = GetPrettyServerName(repInfo.Server, repInfo.Name),
                IsAfterAction = eventtype == EnumTriggerEventType.after,
                PlasticLink = GenerateDesktopReviewLink(repInfo, reviewInfo.Id, reviewInfo.IsMergeRequest),
                DesktopHttpLink = GenerateDesktopHttpReviewLink(repInfo, reviewInfo.Id, reviewInfo.IsMergeRequest),
                DashboardLink = GenerateDashboardReviewLink(orgId, repInfo, reviewInfo.Id),
            };
        }

        /// <summary>
        /// Reports the same editreview action as ForEditReview. Here the comment text is passed in,
        /// and the links come from the comment-link helpers, which resolve to the same review
        /// links.
        /// </summary>
        internal static HumanReadableMessage ForCodeReviewComment(
            uint orgId,
            EnumTriggerEventType eventtype,
            RepositoryInfo repInfo,
            ReviewInfo reviewInfo,
            string comment,
            string userName)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.editreview,
                Author = userName,
                ItemName = reviewInfo.Title,
                Branch = reviewInfo.TargetId.ToString(),
                ReviewTarget = reviewInfo.TargetType.ToString(),
                Comment = comment,
                Repository = repInfo.Name,
                Server = GetPrettyServerName(repInfo.Server, repInfo.Name),
                IsAfterAction = eventtype == EnumTriggerEventType.after,
                PlasticLink = GenerateDesktopReviewCommentLink(repInfo, reviewInfo.Id, reviewInfo.IsMergeRequest),
                DesktopHttpLink = GenerateDesktopHttpReviewCommentLink(repInfo, reviewInfo.Id, reviewInfo.IsMergeRequest),
                DashboardLink = GenerateDashboardReviewCommentLink(orgId, repInfo, reviewInfo.Id),
            };
        }

        /// <summary>
        /// The repository name fills both ItemName and Repository, and no link is set.
        /// </summary>
        internal static HumanReadableMessage ForCreateRepository(
            EnumTriggerEventType eventtype,
            string repName,
            string server,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.mkrep,
                Author = user,
                ItemName = repName,
                Repository = repName,
                Server = GetPrettyServerName(server, repName),
                IsAfterAction = eventtype == EnumTriggerEventType.after,
            };
        }

        /// <summary>
        /// Mirrors ForCreateRepository with the rmrep action.
        /// </summary>
        internal static HumanReadableMessage ForRemoveRepository(
            EnumTriggerEventType eventtype,
            string repName,
            string server,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.rmrep,
                Author = user,
                ItemName = repName,
                Repository = repName,
                Server = GetPrettyServerName(server, repName),
                IsAfterAction = eventtype == EnumTriggerEventType.after,
            };
        }

        /// <summary>
        /// The four replication builders differ only in Action (read or write) and in a fixed
        /// IsAfterAction; none of them set a link.
        /// </summary>
        internal static HumanReadableMessage ForReplicationReadBefore(
            string branchName,
            string repName,
            string server,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.replicationread,
                Author = user,
                Branch = branchName,
                Repository = repName,
                Server = GetPrettyServerName(server, repName),
                IsAfterAction = false,
            };
        }

        internal static HumanReadableMessage ForReplicationReadAfter(
            string branchName,
            string repName,
            string server,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.replicationread,
                Author = user,
                Branch = branchName,
                Repository = repName,
                Server = GetPrettyServerName(server, repName),
                IsAfterAction = true,
            };
        }

        internal static HumanReadableMessage ForReplicationWriteBefore(
            string branchName,
            string repName,
            string server,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.replicationwrite,
                Author = user,
                Branch = branchName,
                Repository = repName,
                Server = GetPrettyServerName(server, repName),
                IsAfterAction = false,
            };
        }

        internal static HumanReadableMessage ForReplicationWriteAfter(
            string branchName,
            string repName,
            string server,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.replicationwrite,
                Author = user,
                Branch = branchName,
                Repository = repName,
                Server = GetPrettyServerName(server, repName),
                IsAfterAction = true,
            };
        }

        /// <summary>
        /// Comment lists the Name of each direct child of the changed node, one per line. For
        /// example, children a.txt and b.txt give "a.txt" and "b.txt" separated by
        /// Environment.NewLine. Cast throws if a child is not a TreeNode.
        /// </summary>
        internal static HumanReadableMessage ForAddItemBefore(
            ChangedNode changed,
            string repoName,
            string server,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.add,
                Author = user,
                Comment = string.Join(
                    System.Environment.NewLine, changed.Children.Cast<TreeNode>().
                    Select(tn => tn.Name)),
                Repository = repoName,
                Server = GetPrettyServerName(server, repoName),
                IsAfterAction = false
            };
        }

        /// <summary>
        /// Unlike the before variant, Comment lists the Path of each added item rather than node
        /// names.
        /// </summary>
        internal static HumanReadableMessage ForAddItemAfter(
            List<ChangedItem> items,
            RepositoryInfo repInfo,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.add,
                Author = user,
                Comment = string.Join(
                    System.Environment.NewLine,
                    items.Select(item => item.Path)),
                Repository = repInfo.Name,
                Server = GetPrettyServerName(repInfo.Server, repInfo.Name),
                IsAfterAction = true
            };
        }

        /// <summary>
        /// The changeset link is set for both events, built from csId, repInfo.Server and
        /// repInfo.Name.
        /// </summary>
        internal static HumanReadableMessage ForCheckIn(
            long csId,
            EnumTriggerEventType eventtype,
            string comment,
            RepositoryInfo repInfo,
            string branchName,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.checkin,
                Author = user,
                Comment = comment,
                Changeset = csId,
                Branch = branchName,
                Repository = repInfo.Name,
                Server = GetPrettyServerName(repInfo.Server, repInfo.Name),
                IsAfterAction = eventtype == EnumTriggerEventType.after,
                PlasticLink = GenerateChangesetLink(repInfo.Server, repInfo.Name, csId)
            };
        }

        /// <summary>
        /// Each block variable becomes a "key: value" line, for example "user: admin". A null Value
        /// makes ToString throw. IsAfterAction is always true.
        /// </summary>
        internal static HumanReadableMessage ForSecurity(
            TriggerExecutionBlock block,
            string repoName,
            string server,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.security,
                Author = user,
                Comment = string.Join(
                    System.Environment.NewLine, block.Variables.Select(variable =>
                    string.Format("{0}: {1}",
                            variable.Key.ToString(), variable.Value.ToString()))),
                Repository = repoName,
                Server = GetPrettyServerName(server, repoName),
                IsAfterAction = true
            };
        }

        /// <summary>
        /// Reported with the checkin action. Changeset is the merge source and DestinationChangeset
        /// the target. The repository comes from source.repInfo, but the server comes from the
        /// server argument.
        /// </summary>
        internal static HumanReadableMessage ForBeforeMerge(
            MergeSource source,
            string server,
            string user)
        {
            return new HumanReadableMessage
            {
                Action = EnumTriggerType.checkin,
                Author = user,
                Changeset = source.srcCsetId,
                DestinationChangeset = source.dstCsetId,
                Repository = source.repInfo.Name,
                Server = GetPrettyServerName(server, source.repInfo.Name),
                IsAfterAction = false
            };
        }

        /// <summary>
        /// Builds a RepositorySpec from the repository name and the already resolved server, then
        /// lets GetServer.FromRepositorySpec produce the display form of the server.
        /// </summary>
        internal static string GetPrettyServerName(string serverName, string repoName)
        {
            RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                repoName, serverName);

            return GetServer.FromRepositorySpec(repSpec);
        }

        /// <summary>
        /// A null or empty comment returns pattern unchanged. Otherwise the comment is appended in
        /// a fenced block, so "Created" plus "fix" gives "Created", a line of ```, "fix" and
        /// another ```, with each part separated by Environment.NewLine.
        /// </summary>
        internal static string ConcatCommentIfNotEmpty(string pattern, string comment)
        {
            if (string.IsNullOrEmpty(comment))
                return pattern;

            return string.Format("{0}{1}```{1}{2}{1}```",
                pattern, System.Environment.NewLine, comment);
        }

        /// <summary>
        /// Builds a ChangesetInfo with only ChangesetId set, and passes null as the second argument
        /// to GetDiffPlasticLink.From.
        /// </summary>
        internal static string GenerateChangesetLink(
            string serverName, string repoName, long changesetId)
        {
            RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                repoName, serverName);

            ChangesetInfo changesetInfo = new ChangesetInfo { ChangesetId = changesetId };

            return GetDiffPlasticLink.From(repSpec, null, changesetInfo);
        }

        /// <summary>
        /// Same approach as GenerateChangesetLink, with a BranchInfo that has only BranchName set.
        /// </summary>
        internal static string GenerateBranchLink(
            string serverName, string repoName, string branchName)
        {
            RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                repoName, serverName);

            BranchInfo branchInfo = new BranchInfo { BranchName = branchName };

            return GetDiffPlasticLink.From(repSpec, null, branchInfo);
        }

        /// <summary>
        /// Same approach, with a MarkerInfo that has only Name set.
        /// </summary>
        internal static string GenerateLabelLink(
            string serverName, string repoName, string labelName)
        {
            RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                repoName, serverName);

            MarkerInfo marker = new MarkerInfo { Name = labelName };

            return GetDiffPlasticLink.From(repSpec, null, marker);
        }

        static string GenerateDesktopReviewLink(
            RepositoryInfo repInfo,
            long reviewId,
            bool bIsMergeRequest)
        {
            // The repository spec comes from repInfo.GetRepSpec(), and the third argument is
            // always false here.
            return GetCodeReviewPlasticLink.From(
                repInfo.GetRepSpec(),
                reviewId,
                false,
                bIsMergeRequest);
        }

        static string GenerateDesktopHttpReviewLink(
            RepositoryInfo repInfo,
            long reviewId,
            bool bIsMergeRequest)
        {
            // Converts the desktop deep link into its HTTP form through DeepLinkToHttp.
            return UnityDashboard.Plastic.DeepLinkToHttp(
                GenerateDesktopReviewLink(repInfo, reviewId, bIsMergeRequest));
        }

        static string GenerateDashboardReviewLink(
            uint orgId,
            RepositoryInfo repInfo,
            long reviewId)
        {
            string organization =
                ServerOrganizationParser.GetOrganizationFromServer(repInfo.Server);

            // GetProjectGuid runs, and may query repositories, before the organization check
            // below.
            string projectGuid = GetProjectGuid(orgId, repInfo.Name);

            // A server with no organization gives no dashboard link, and null is returned instead
            // of a URL.
            if (string.IsNullOrEmpty(organization))
                return null;

            return UnityDashboard.Plastic.GetForCodeReview(
                    organization,
                    projectGuid,
                    repInfo.Name,
                    reviewId);
        }

        static string GenerateDesktopHttpReviewCommentLink(
            RepositoryInfo repInfo,
            long reviewId,
            bool bIsMergeRequest)
        {
            return UnityDashboard.Plastic.DeepLinkToHttp(
                GenerateDesktopReviewCommentLink(repInfo, reviewId, bIsMergeRequest));
        }

        static string GenerateDesktopReviewCommentLink(
            RepositoryInfo repInfo,
            long reviewId,
            bool bIsMergeRequest)
        {
            // Comment links are the same as the review link.
            return GenerateDesktopReviewLink(repInfo, reviewId, bIsMergeRequest);
        }

        static string GenerateDashboardReviewCommentLink(
            uint orgId,
            RepositoryInfo repInfo,
            long reviewId)
        {
            // Same as the review dashboard link, including null when the server has no
            // organization.
            return GenerateDashboardReviewLink(orgId, repInfo, reviewId);
        }

        /// <summary>
        /// Returns the empty GUID string in three cases: there is no root repository name, the root
        /// repository is not found for orgId, or it is not of type Project. Otherwise it returns
        /// that repository's GUID.
        /// </summary>
        static string GetProjectGuid(uint orgId, string repositoryName)
        {
            string rootRepositoryName = Module.GetRootRepositoryName(repositoryName);

            if (string.IsNullOrEmpty(rootRepositoryName))
                return System.Guid.Empty.ToString();

            RepositoryInfo repInfo = RepositoryQueryFactory.Get()
                .GetRepositoryInfoByName(orgId, rootRepositoryName);

            if (repInfo == null || repInfo.Type != RepositoryType.Project)
                return System.Guid.Empty.ToString();

            return repInfo.GUID.ToString();
        }
    }
}
