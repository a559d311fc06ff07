/*
 * Declares the repository work a mergebot asks of the server, with every call naming the
 * repository. The members fall into groups: reading and setting branch and changeset attributes,
 * creating labels and attributes, and looking up branches, heads, parents and changesets. Others
 * search for branches, labels and integrated branches, merge a branch or a shelve into a
 * destination, delete shelves, check whether a merge is allowed, and diff shelves or changesets.
 * Every member returns a Task, and only the lookups that take a CancellationToken can be cancelled
 * by the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Repository operations a mergebot runs in the server, addressed by repository name.
    /// </summary>
    internal interface IRepositoryOperationsForMergebot
    {
        Task<string> GetBranchAttributeValue(
            string repoName, string branchName, string attributeName);

        Task ChangeBranchAttributeValue(
            string repoName, string branchName, string attributeName, string attributeValue);

        Task<string> GetChangesetAttributeValue(string repoName, int csetId, string attributeName);

        Task ChangeChangesetAttributeValue(
            string repoName, int csetId, string attributeName, string attributeValue);

        Task CreateLabel(string repoName, string labelName, int csetId, string comment);

        Task<bool> TryCreateAttribute(
            string repoName, string attributeName, string attributeComment);

        /// <summary>
        /// The global:: qualifier makes the compiler resolve TrunkBot from the root namespace, so a
        /// TrunkBot name nested under Codice cannot be picked by mistake.
        /// </summary>
        Task<global::TrunkBot.Branch> GetBranch(
            string repoName, string branchName, CancellationToken ct);

        Task<string> GetBranchName(string repoName, int branchId, CancellationToken ct);

        Task<string> GetBranchRepId(string repoName, string branchName, CancellationToken ct);

        Task<int> GetBranchId(string repoName, string branchName);

        Task<int> GetBranchHead(string repoName, string branchName, CancellationToken ct);

        Task<int> GetParentChangesetId(string repoName, int csetToQuery);

        Task<ChangesetModel> GetChangeset(string repoName, int changesetId, CancellationToken ct);

        /// <summary>
        /// Both branch searches take a name prefix plus a status attribute name and value as
        /// filters, and both can be cancelled.
        /// </summary>
        Task<List<global::TrunkBot.Branch>> FindResolvedBranches(
            string repository, string prefix, string statusAttributeName,
            string resolvedStatusAttributeValue, CancellationToken ct);

        Task<List<global::TrunkBot.BranchWithReview>> FindPendingBranchesWithReviews(
            string repository, string prefix, string statusAttributeName,
            string mergedStatusAttributeValue, CancellationToken ct);

        Task<List<Label>> FindLabelsBetweenDate(string repoName, DateTime start, DateTime end);

        Task<Label> FindLastPublishedLabel(
            string repoName, string prefix, string plasticPublishedAttrName,
            string publishedStatusAttrValue);

        Task<bool> ExistsAttributeName(string repository, string attributeName);

        Task<Label> FindMostRecentLabel(
            string repository, DateTime limitQuerySince, string pattern);

        Task<Label> FindLastLabelInBranch(string repoName, string branchName, string prefix);

        Task<List<string>> FindIntegratedBranchesFromDate(
            string repoName, string branchName, DateTime date);

        /// <summary>
        /// A merge takes its comment and MergeToOptions plus the encryption type and password to
        /// use, and it reports its outcome through MergeToResponse rather than a plain result.
        /// </summary>
        Task<MergeToResponse> MergeBranchTo(
            string repoName, string sourceBranch, string destinationBranch, string comment,
            MergeToOptions options, EncryptionType encryptionType, string encryptionPassword);

        /// <summary>
        /// Same shape as MergeBranchTo, but the source is a shelve id instead of a branch name.
        /// </summary>
        Task<MergeToResponse> MergeShelveTo(
            string repoName, int shelveId, string destinationBranch, string comment,
            MergeToOptions options, EncryptionType encryptionType, string encryptionPassword);

        Task DeleteShelve(string repoName, int shelveId);

        Task<bool> IsMergeAllowed(
            string repoName, string sourceBranchName, string destinationBranchName,
            CancellationToken ct);

        Task<List<string>> DiffShelve(string repoName, int shelveId);

        Task<List<string>> DiffChangesets(string repoName, int srcCsetId, int dstCsetId);
    }
}
