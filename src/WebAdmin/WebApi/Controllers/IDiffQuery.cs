/*
 * Declares the diffs of a repository at three levels: a DiffModel for a branch, label or
 * changeset, an ExtendedDiffModel for one object or a source and destination pair, and a
 * RevisionDiffModel for two revisions or an xlink between two changesets. Each member takes the
 * caller's SEID and the PlasticMethodCall of the request.
 */
using System;

using Codice.CM.Common;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface IDiffQuery
    {
        /// <summary>
        /// Basic diffs take repoName besides the RepId.
        /// </summary>
        DiffModel DiffBranch(
            string organization,
            string repoName,
            RepId repId,
            string branchName,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Label diff addressed by name.
        /// </summary>
        DiffModel DiffLabel(
            string organization,
            string repoName,
            RepId repId,
            string labelName,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// A changeset is addressed here by GUID and in the next overload by number.
        /// </summary>
        DiffModel DiffChangeset(
            string organization,
            string repoName,
            RepId repId,
            Guid csetGuid,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Changeset diff by long number.
        /// </summary>
        DiffModel DiffChangeset(
            string organization,
            string repoName,
            RepId repId,
            long csetId,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Diff between two changesets, source first and destination second.
        /// </summary>
        DiffModel DiffChangesets(
            string organization,
            string repoName,
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Extended branch diffs add encryptionKey, includeDiffInfo, isSemantic and comparisonType;
        /// pendingToIntegrate exists only on the branch forms.
        /// </summary>
        ExtendedDiffModel ExtendedDiffBranch(
            string organization,
            RepId repId,
            long branchId,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType,
            bool pendingToIntegrate);

        /// <summary>
        /// Same as by id, with the branch addressed by name.
        /// </summary>
        ExtendedDiffModel ExtendedDiffBranch(
            string organization,
            RepId repId,
            string branchName,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType,
            bool pendingToIntegrate);

        /// <summary>
        /// Two branches, source and destination, by id.
        /// </summary>
        ExtendedDiffModel ExtendedDiffBranches(
            string organization,
            RepId repId,
            long sourceBranchId,
            long destinationBranchId,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType,
            bool pendingToIntegrate);

        /// <summary>
        /// Extended label diffs have no pendingToIntegrate flag.
        /// </summary>
        ExtendedDiffModel ExtendedDiffLabel(
            string organization,
            RepId repId,
            long labelId,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType);

        /// <summary>
        /// Two labels, source and destination, by id.
        /// </summary>
        ExtendedDiffModel ExtendedDiffLabels(
            string organization,
            RepId repId,
            long sourceLabelId,
            long destinationLabelId,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType);

        /// <summary>
        /// Same as by id, with the label addressed by name.
        /// </summary>
        ExtendedDiffModel ExtendedDiffLabel(
            string organization,
            RepId repId,
            string labelName,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType);

        /// <summary>
        /// Extended changeset diff by number.
        /// </summary>
        ExtendedDiffModel ExtendedDiffChangeset(
            string organization,
            RepId repId,
            long changesetId,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType);

        /// <summary>
        /// Extended changeset diff by GUID.
        /// </summary>
        ExtendedDiffModel ExtendedDiffChangeset(
            string organization,
            RepId repId,
            Guid changesetGuid,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType);

        /// <summary>
        /// Two changesets, source and destination, by number.
        /// </summary>
        ExtendedDiffModel ExtendedDiffChangesets(
            string organization,
            RepId repId,
            long sourceChangesetId,
            long destinationChangesetId,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType);

        /// <summary>
        /// Revision ids are int here while the extended diffs take long ids, and seid and
        /// methodCall come last instead of before encryptionKey.
        /// </summary>
        RevisionDiffModel DiffRevisions(
            string organization,
            RepId repId,
            int srcRevId,
            int dstRevId,
            bool isSemantic,
            ComparisonType comparisonType,
            string encryptionKey,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Takes changeset numbers as int and a path, and returns a RevisionDiffModel.
        /// </summary>
        RevisionDiffModel DiffXlinks(
            string organization,
            RepId repId,
            int srcCsetId,
            int dstCsetId,
            string path,
            SEID seid,
            PlasticMethodCall methodCall);
    }
}
