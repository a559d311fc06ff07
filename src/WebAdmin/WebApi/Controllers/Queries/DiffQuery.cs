/*
 * Builds diff models for branches, labels, changesets, single revisions and xlinks in a
 * repository. Each public entry point is an explicit IDiffQuery implementation that resolves the
 * named objects through ObjectFinder and then fills a DiffModel, or delegates to DiffBuilder for
 * an ExtendedDiffModel. The extended variants can then pass the model through SetDiffInfo, which
 * fetches every branch name it needs in one batch before GetDiff attaches per-file text diffs and
 * branch names to each changed revision. DiffTextFiles does the actual comparison on temporary
 * content files and deletes them afterwards. The only shared state is the SeidNameResolver field,
 * which turns owner SEIDs into display names.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;

using WebAdmin.WebApi.Models;

using PlasticPipe.Server;

using Codice.CM.Server;
using Codice.CM.Common;
using Codice.CM.Common.Encryption;
using ClientDiffs = Codice.CM.Client.Differences;
using RevisionInfo = WebAdmin.WebApi.Models.RevisionInfo;


namespace WebAdmin.WebApi.Controllers.Queries
{
    /// <summary>
    /// Every IDiffQuery member is implemented explicitly, so callers reach these methods only
    /// through an IDiffQuery reference; the private helpers hold the shared logic.
    /// </summary>
    public class DiffQuery : IDiffQuery
    {
        /// <summary>
        /// Diffs a branch from the changeset it was created from up to its head changeset. The
        /// Source property is left unset in this model; only the destination branch is named.
        /// </summary>
        DiffModel IDiffQuery.DiffBranch(
            string organization,
            string repoName,
            RepId repId,
            string branchName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // The branch is looked up by name, and its Changeset field is used below as the head
            // changeset id.
            BranchInfo dstBranch =
                ObjectFinder.FindBranch(organization, repId, branchName, seid, methodCall);

            // The head changeset is fetched only to supply the model's Timestamp.
            ChangesetInfo dstChangeset = ObjectFinder.FindChangeset(
                organization, repId, dstBranch.Changeset, seid, methodCall);
            // The branch's parent changeset is the base of the comparison, so the diff covers
            // everything changed on the branch since it started.
            ChangesetInfo srcChangeset = ObjectFinder.FindBranchParentChangeset(
                organization, repId, dstBranch.Id, seid, methodCall);

            // The author is the branch owner's resolved name, not the author of any changeset.
            return new DiffModel()
            {
                Author = mSeidNameResolver.ResolveSeidName(organization, dstBranch.Owner),
                Comment = dstBranch.Comment,
                Destination = dstBranch.Name,
                DestinationId = dstBranch.BranchId,
                Repository = repoName,
                ObjectType = DiffObject.Branch,
                Timestamp = dstChangeset.UtcTimeStamp,
                Diffs = DiffBuilder.BuildDiff(organization, repId, repoName, srcChangeset.ChangesetId,
                    dstBranch.Changeset, seid, methodCall)
            };
        }

        /// <summary>
        /// Diffs the labeled changeset against its own parent changeset, so the result shows only
        /// what that one changeset introduced.
        /// </summary>
        DiffModel IDiffQuery.DiffLabel(
            string organization,
            string repoName,
            RepId repId,
            string labelName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // The label is looked up by name; its Changeset field identifies the changeset it
            // marks.
            MarkerInfo dstLabel = ObjectFinder.FindLabel(organization, repId, labelName, seid, methodCall);

            ChangesetInfo dstChangeset = ObjectFinder.FindChangeset(
                organization, repId, dstLabel.Changeset, seid, methodCall);

            // Timestamp comes from the label itself, while Source is the parent changeset id
            // rendered as a string.
            return new DiffModel()
            {
                Author = mSeidNameResolver.ResolveSeidName(organization, dstLabel.Owner),
                Comment = dstLabel.Comment,
                Destination = labelName,
                DestinationId = dstLabel.Id,
                Source = dstChangeset.ParentId.ToString(),
                Repository = repoName,
                ObjectType = DiffObject.Label,
                Timestamp = dstLabel.UtcTimeStamp,
                Diffs = DiffBuilder.BuildDiff(organization, repId, repoName, dstChangeset.ParentId,
                    dstLabel.Changeset, seid, methodCall)
            };
        }

        /// <summary>
        /// Looks the changeset up by GUID and passes a null source, so DiffChangesets compares it
        /// with its parent.
        /// </summary>
        DiffModel IDiffQuery.DiffChangeset(
            string organization,
            string repoName,
            RepId repId,
            Guid csetGuid,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            ChangesetInfo dstChangeset = ObjectFinder.FindChangeset(
                organization, repId, csetGuid, seid, methodCall);

            return DiffChangesets(organization, repoName, repId, null, dstChangeset, seid, methodCall);
        }

        /// <summary>
        /// Same as the GUID overload but looks the changeset up by numeric id.
        /// </summary>
        DiffModel IDiffQuery.DiffChangeset(
            string organization,
            string repoName,
            RepId repId,
            long csetId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            ChangesetInfo dstChangeset = ObjectFinder.FindChangeset(
                organization, repId, csetId, seid, methodCall);

            return DiffChangesets(organization, repoName, repId, null, dstChangeset, seid, methodCall);
        }

        /// <summary>
        /// Diffs two arbitrary changesets; only the destination is looked up, and the source id
        /// goes straight to DiffBuilder without being resolved.
        /// </summary>
        DiffModel IDiffQuery.DiffChangesets(
            string organization,
            string repoName,
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            ChangesetInfo dstChangeset = ObjectFinder.FindChangeset(
                organization, repId, dstCsetId, seid, methodCall);

            return DiffChangesets(organization, repoName, repId, srcCsetId, dstChangeset, seid, methodCall);
        }

        /// <summary>
        /// Shared builder for the changeset diffs; a null srcCsetId means "compare with the parent
        /// changeset".
        /// </summary>
        private DiffModel DiffChangesets(
            string organization,
            string repoName,
            RepId repId,
            long? srcCsetId,
            ChangesetInfo dstChangeset,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // With no explicit source the parent is used. For example, a changeset 42 whose
            // ParentId is 41 yields Source "41" and a diff from 41 to 42.
            if (srcCsetId == null)
            {
                // A ParentId of -1 marks a changeset without a parent, so there is nothing to diff
                // against and the caller gets null.
                if (dstChangeset.ParentId == -1)
                    return null;

                srcCsetId = dstChangeset.ParentId;
            }

            // Destination and DestinationId both carry the destination changeset id, one as text
            // and one as a number.
            return new DiffModel()
            {
                Author = mSeidNameResolver.ResolveSeidName(organization, dstChangeset.Owner),
                Comment = dstChangeset.Comment,
                Destination = dstChangeset.ChangesetId.ToString(),
                DestinationId = dstChangeset.ChangesetId,
                Source = srcCsetId.Value.ToString(),
                Repository = repoName,
                ObjectType = DiffObject.Changeset,
                Timestamp = dstChangeset.UtcTimeStamp,
                Diffs = DiffBuilder.BuildDiff(organization, repId, repoName,
                    srcCsetId.Value, dstChangeset.ChangesetId, seid, methodCall)
            };
        }

        /// <summary>
        /// Looks the branch up by numeric id and reports a missing branch as a BR_NOT_FOUND
        /// CmException carrying that id.
        /// </summary>
        ExtendedDiffModel IDiffQuery.ExtendedDiffBranch(
            string organization,
            RepId repId,
            long branchId,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType,
            bool pendingToIntegrate)
        {
            BranchInfo dstBranch =
                ObjectFinder.FindBranch(organization, repId, branchId, seid, methodCall);

            // The check happens here because the private overload assumes a non-null BranchInfo.
            if (dstBranch == null)
                throw new CmException("BR_NOT_FOUND", branchId);

            return ExtendedDiffBranch(
                organization,
                repId,
                dstBranch,
                seid,
                methodCall,
                encryptionKey,
                includeDiffInfo,
                isSemantic,
                comparisonType,
                pendingToIntegrate);
        }

        /// <summary>
        /// Looks the branch up by name; a missing branch raises BR_NOT_FOUND with the name instead
        /// of an id.
        /// </summary>
        ExtendedDiffModel IDiffQuery.ExtendedDiffBranch(
            string organization,
            RepId repId,
            string branchName,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType,
            bool pendingToIntegrate)
        {
            BranchInfo dstBranch =
                ObjectFinder.FindBranch(organization, repId, branchName, seid, methodCall);

            if (dstBranch == null)
                throw new CmException("BR_NOT_FOUND", branchName);

            return ExtendedDiffBranch(
                organization,
                repId,
                dstBranch,
                seid,
                methodCall,
                encryptionKey,
                includeDiffInfo,
                isSemantic,
                comparisonType,
                pendingToIntegrate);
        }

        /// <summary>
        /// DiffBuilder produces the extended model for one branch, with pendingToIntegrate passed
        /// through to it; the model is then optionally enriched with per-file text diffs.
        /// </summary>
        private ExtendedDiffModel ExtendedDiffBranch(
            string organization,
            RepId repId,
            BranchInfo branch,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType,
            bool pendingToIntegrate)
        {
            ExtendedDiffModel diffModel = DiffBuilder.ExtendedDiffBranch(
                organization,
                repId,
                branch,
                mSeidNameResolver,
                pendingToIntegrate,
                seid,
                methodCall);

            // A null model from DiffBuilder is passed straight back to the caller without
            // enrichment.
            if (diffModel == null)
                return null;

            SetDiffInfo(organization, repId, seid, methodCall, includeDiffInfo, isSemantic, comparisonType,
                diffModel, encryptionKey);

            return diffModel;
        }

        /// <summary>
        /// Compares two branches. Both are resolved before any diff work, and the source is checked
        /// first, so when both ids are missing the exception names the source id.
        /// </summary>
        ExtendedDiffModel IDiffQuery.ExtendedDiffBranches(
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
            bool pendingToIntegrate)
        {
            BranchInfo srcBranch =
                ObjectFinder.FindBranch(organization, repId, sourceBranchId, seid, methodCall);

            if (srcBranch == null)
                throw new CmException("BR_NOT_FOUND", sourceBranchId);

            BranchInfo dstBranch =
                ObjectFinder.FindBranch(organization, repId, destinationBranchId, seid, methodCall);

            if (dstBranch == null)
                throw new CmException("BR_NOT_FOUND", destinationBranchId);

            // Both branches and the pendingToIntegrate flag go to DiffBuilder, which decides what
            // the comparison between them contains.
            ExtendedDiffModel diffModel = DiffBuilder.ExtendedDiffBranches(
                organization,
                repId,
                srcBranch,
                dstBranch,
                mSeidNameResolver,
                pendingToIntegrate,
                seid,
                methodCall);

            if (diffModel == null)
                return null;

            SetDiffInfo(organization, repId, seid, methodCall, includeDiffInfo, isSemantic, comparisonType,
                diffModel, encryptionKey);

            return diffModel;
        }

        /// <summary>
        /// Looks a label up by numeric id; a missing label raises LABEL_DOESNTEXIST with that id
        /// before the shared label path runs.
        /// </summary>
        ExtendedDiffModel IDiffQuery.ExtendedDiffLabel(
            string organization,
            RepId repId,
            long labelId,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType)
        {
            MarkerInfo label =
                ObjectFinder.FindLabelById(organization, repId, labelId, seid, methodCall);

            if (label == null)
                throw new CmException("LABEL_DOESNTEXIST", labelId);

            return ExtendedDiffLabel(
                organization,
                repId,
                label,
                seid,
                methodCall,
                encryptionKey,
                includeDiffInfo,
                isSemantic,
                comparisonType
                );
        }

        /// <summary>
        /// Compares two labels. Each is resolved and checked in turn, source first, so a missing
        /// source is reported even if the destination is missing too.
        /// </summary>
        ExtendedDiffModel IDiffQuery.ExtendedDiffLabels(
            string organization,
            RepId repId,
            long sourceLabelId,
            long destinationLabelId,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType)
        {
            MarkerInfo srcLabel =
                ObjectFinder.FindLabelById(organization, repId, sourceLabelId, seid, methodCall);

            if (srcLabel == null)
                throw new CmException("LABEL_DOESNTEXIST", sourceLabelId);

            MarkerInfo dstLabel =
                ObjectFinder.FindLabelById(organization, repId, destinationLabelId, seid, methodCall);

            if (dstLabel == null)
                throw new CmException("LABEL_DOESNTEXIST", destinationLabelId);

            // Unlike the branch variants, no pendingToIntegrate flag is passed for labels.
            ExtendedDiffModel diffModel = DiffBuilder.ExtendedDiffLabels(
                organization,
                repId,
                srcLabel,
                dstLabel,
                mSeidNameResolver,
                seid,
                methodCall);

            if (diffModel == null)
                return null;

            SetDiffInfo(organization, repId, seid, methodCall, includeDiffInfo, isSemantic, comparisonType,
                diffModel, encryptionKey);

            return diffModel;
        }

        /// <summary>
        /// Name-based counterpart of the label-by-id overload; the error carries the name.
        /// </summary>
        ExtendedDiffModel IDiffQuery.ExtendedDiffLabel(
            string organization,
            RepId repId,
            string labelName,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType)
        {
            MarkerInfo label =
                ObjectFinder.FindLabel(organization, repId, labelName, seid, methodCall);

            if (label == null)
                throw new CmException("LABEL_DOESNTEXIST", labelName);

            return ExtendedDiffLabel(
                organization, repId, label, seid, methodCall,
                encryptionKey,
                includeDiffInfo,
                isSemantic,
                comparisonType);
        }

        /// <summary>
        /// Shared label path: DiffBuilder builds the model for one label, and SetDiffInfo enriches
        /// it only when the model is not null.
        /// </summary>
        private ExtendedDiffModel ExtendedDiffLabel(
            string organization,
            RepId repId,
            MarkerInfo label,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType)
        {
            ExtendedDiffModel diffModel = DiffBuilder.ExtendedDiffLabel(
                organization,
                repId,
                label,
                mSeidNameResolver,
                seid,
                methodCall);

            if (diffModel == null)
                return null;

            SetDiffInfo(organization, repId, seid, methodCall, includeDiffInfo, isSemantic, comparisonType,
                diffModel, encryptionKey);

            return diffModel;
        }

        /// <summary>
        /// Looks a changeset up by numeric id and raises CHANGESET_DOESNTEXIST when it is missing.
        /// </summary>
        ExtendedDiffModel IDiffQuery.ExtendedDiffChangeset(
            string organization,
            RepId repId,
            long changesetId,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType)
        {
            ChangesetInfo changeset =
                ObjectFinder.FindChangeset(organization, repId, changesetId, seid, methodCall);

            if (changeset == null)
                throw new CmException("CHANGESET_DOESNTEXIST", changesetId);

            return ExtendedDiffChangeset(organization,
                repId,
                changeset,
                seid,
                methodCall,
                encryptionKey,
                includeDiffInfo,
                isSemantic,
                comparisonType
                );
        }


        /// <summary>
        /// GUID-based counterpart of the previous overload; the error carries the GUID.
        /// </summary>
        ExtendedDiffModel IDiffQuery.ExtendedDiffChangeset(
            string organization,
            RepId repId,
            Guid changesetGuid,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType)
        {
            ChangesetInfo changeset =
                ObjectFinder.FindChangeset(organization, repId, changesetGuid, seid, methodCall);

            if (changeset == null)
                throw new CmException("CHANGESET_DOESNTEXIST", changesetGuid);

            return ExtendedDiffChangeset(organization,
                repId,
                changeset,
                seid,
                methodCall,
                encryptionKey,
                includeDiffInfo,
                isSemantic,
                comparisonType
            );
        }

        /// <summary>
        /// Shared changeset path: the DiffBuilder result goes straight into SetDiffInfo with no
        /// null check in between.
        /// </summary>
        private ExtendedDiffModel ExtendedDiffChangeset(
            string organization,
            RepId repId,
            ChangesetInfo changeset,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType)
        {
            ExtendedDiffModel diffModel = DiffBuilder.ExtendedDiffChangeset(
                organization,
                repId,
                changeset,
                mSeidNameResolver,
                seid,
                methodCall);

            SetDiffInfo(organization, repId, seid, methodCall, includeDiffInfo, isSemantic, comparisonType,
                diffModel, encryptionKey);

            return diffModel;
        }

        /// <summary>
        /// Compares two changesets by id. Both are resolved and checked, source first, before
        /// DiffBuilder runs, and its result is passed to SetDiffInfo directly.
        /// </summary>
        ExtendedDiffModel IDiffQuery.ExtendedDiffChangesets(
            string organization,
            RepId repId,
            long sourceChangesetId,
            long destinationChangesetId,
            SEID seid,
            PlasticMethodCall methodCall,
            string encryptionKey,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType)
        {
            ChangesetInfo srcChangeset =
                ObjectFinder.FindChangeset(organization, repId, sourceChangesetId, seid, methodCall);

            if (srcChangeset == null)
                throw new CmException("CHANGESET_DOESNTEXIST", sourceChangesetId);

            ChangesetInfo dstChangeset =
                ObjectFinder.FindChangeset(organization, repId, destinationChangesetId, seid, methodCall);

            if (dstChangeset == null)
                throw new CmException("CHANGESET_DOESNTEXIST", destinationChangesetId);

            ExtendedDiffModel diffModel = DiffBuilder.ExtendedDiffChangesets(
                organization,
                repId,
                srcChangeset,
                dstChangeset,
                mSeidNameResolver,
                seid,
                methodCall);

            SetDiffInfo(organization, repId, seid, methodCall, includeDiffInfo, isSemantic, comparisonType,
                diffModel, encryptionKey);

            return diffModel;
        }

        /// <summary>
        /// Enriches an extended model in place. It collects the branch ids of every changed
        /// revision, including those inside merge and refactor groups, and resolves them in one
        /// ObjectFinder call. It then rebuilds each list of changed revisions through GetDiff.
        /// </summary>
        private static void SetDiffInfo(
            string organization,
            RepId repId,
            SEID seid,
            PlasticMethodCall methodCall,
            bool includeDiffInfo,
            bool isSemantic,
            ComparisonType comparisonType,
            ExtendedDiffModel diffModel,
            string encryptionKey)
        {
            // When includeDiffInfo is false the model is returned untouched, so no content is
            // downloaded and no branch names are filled in.
            if (!includeDiffInfo)
                return;

            // Each changed revision contributes two nullable ids, its destination branch and its
            // source branch.
            IEnumerable<long?> branchIds = diffModel.Changed
                .SelectMany(model => new long?[] {model.DstBranch, model.SourceBranch});

            // Revisions nested in merge groups are added to the same lazy sequence, so their
            // branch names are resolved in the same batch.
            branchIds = branchIds.Concat(
                diffModel.MergeGroups.SelectMany(
                    group => group.Changed.SelectMany(
                        model => new long?[] { model.DstBranch, model.SourceBranch })));

            // Refactor groups are added the same way, so the single lookup below covers all three
            // collections.
            branchIds = branchIds.Concat(
                diffModel.RefactorGroups.SelectMany(
                    group => group.Changed.SelectMany(
                        model => new long?[] { model.DstBranch, model.SourceBranch })));
            
            // OfType<long> drops the null ids and Distinct removes repeats. For example, the ids
            // [5, 5, null, 7] become a request for [5, 7].
            Dictionary<long, BranchInfo> branchInfos =
                ObjectFinder.GetBranchInfos(
                    organization, repId, branchIds.OfType<long>().Distinct().ToArray(), seid, methodCall);

            // A new list is built and assigned back rather than changing the enumerated collection
            // while iterating it.
            var changedModels = new List<DiffRevisionModel>();

            foreach (DiffRevisionModel diffRevisionModel in diffModel.Changed)
            {
                changedModels.Add(GetDiff(
                    diffRevisionModel,
                    organization, repId, isSemantic, comparisonType, branchInfos,
                    encryptionKey, seid, methodCall));
            }

            // GetDiff returns the same instances it was given, so this replaces the collection
            // while keeping the original objects, now carrying DiffInfo and branch names.
            diffModel.Changed = changedModels;

            // The groups are copied into an array so that each group's Changed can be replaced and
            // the array assigned back as MergeGroups.
            DiffMergeGroup[] mergeGroups = diffModel.MergeGroups.ToArray();

            foreach (DiffMergeGroup diffMergeGroup in mergeGroups)
            {
                changedModels = new List<DiffRevisionModel>();

                foreach (DiffRevisionModel diffRevisionModel in diffMergeGroup.Changed)
                {
                    changedModels.Add(GetDiff(
                        diffRevisionModel,
                        organization, repId, isSemantic, comparisonType, branchInfos,
                        encryptionKey, seid, methodCall));
                }

                diffMergeGroup.Changed = changedModels;
            }

            // Assigning the array keeps the mutated groups as the model's merge groups.
            diffModel.MergeGroups = mergeGroups;

            // Refactor groups follow the same copy, rebuild and assign pattern as the merge
            // groups.
            DiffRefactorGroup[] refactorGroups = diffModel.RefactorGroups.ToArray();

            foreach (DiffRefactorGroup diffSplitGroup in refactorGroups)
            {
                changedModels = new List<DiffRevisionModel>();

                foreach (DiffRevisionModel diffRevisionModel in diffSplitGroup.Changed)
                {
                    changedModels.Add(GetDiff(
                        diffRevisionModel,
                        organization, repId, isSemantic, comparisonType, branchInfos,
                        encryptionKey, seid, methodCall));
                }

                diffSplitGroup.Changed = changedModels;
            }

            diffModel.RefactorGroups = refactorGroups;
        }

        /// <summary>
        /// Fills DiffInfo and the branch names on one changed revision and returns that same
        /// object.
        /// </summary>
        private static DiffRevisionModel GetDiff(
            DiffRevisionModel diffRevisionModel,
            string organization,
            RepId repId,
            bool isSemantic,
            ComparisonType comparisonType,
            Dictionary<long, BranchInfo> branchInfos,
            string encryptionKey,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // A decryptor exists only when a key was supplied; with a null key the content is
            // requested without one.
            IDataDecryptor decryptor = encryptionKey != null ?
                new AesEncryptionService(encryptionKey, EnumCompressionType.Aes128): null;

            // The organization id is looked up again for each revision because the content fetch
            // needs it alongside the name.
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            // A text diff of revision contents needs both sides; added or deleted files, which
            // lack one revision, get no revision-based DiffInfo.
            if (diffRevisionModel.SourceRev != null && diffRevisionModel.DstRev != null)
            {
                // Both sides use the extension of the current path, so renamed files are diffed
                // under the destination name's type; the caller's semantic flag and whitespace
                // mode apply.
                diffRevisionModel.DiffInfo = DiffTextFiles(
                    () => RevisionsQuery.GetRevisionContentFile(
                        organization, orgId, repId, diffRevisionModel.SourceRev.Value, Path.GetExtension(diffRevisionModel.Path),
                        decryptor, seid, methodCall),
                    () => RevisionsQuery.GetRevisionContentFile(
                        organization, orgId, repId, diffRevisionModel.DstRev.Value, Path.GetExtension(diffRevisionModel.Path),
                        decryptor, seid, methodCall),
                    isSemantic,
                    GetComparisonMethodTypes(comparisonType));
            }
            else if (diffRevisionModel.Xlink != null)
            {
                // Xlink entries are diffed by the data file each side's changeset gives for the
                // xlink path, never semantically and always ignoring end-of-line and whitespace
                // changes.
                diffRevisionModel.DiffInfo = DiffTextFiles(
                    () => XlinkQuery.GetDataFile(
                        organization, repId, diffRevisionModel.Xlink.SrcCset, diffRevisionModel.Xlink.Path, seid, methodCall),
                    () => XlinkQuery.GetDataFile(
                        organization, repId, diffRevisionModel.Xlink.DstCset, diffRevisionModel.Xlink.Path, seid, methodCall),
                    false,
                    ClientDiffs.ComparisonMethodTypes.IgnoreEolWhiteSpaces);
            }

            // Names come only from the prefetched dictionary; an id that was not returned by the
            // batch lookup leaves SourceBranchName unset instead of throwing.
            if (diffRevisionModel.SourceBranch != null)
            {
                if (branchInfos.ContainsKey(diffRevisionModel.SourceBranch.Value))
                    diffRevisionModel.SourceBranchName = branchInfos[diffRevisionModel.SourceBranch.Value].Name;
            }

            // Same rule for the destination branch name.
            if (diffRevisionModel.DstBranch != null)
            {
                if (branchInfos.ContainsKey(diffRevisionModel.DstBranch.Value))
                    diffRevisionModel.DstBranchName = branchInfos[diffRevisionModel.DstBranch.Value].Name;
            }

            return diffRevisionModel;
        }

        /// <summary>
        /// Diffs two revisions of an item and reports their changesets, owners, the item path and
        /// the destination changeset's comment. Any of the three lookups returning null makes the
        /// whole result null.
        /// </summary>
        RevisionDiffModel IDiffQuery.DiffRevisions(string organization,
            RepId repId,
            int srcRevId,
            int dstRevId,
            bool isSemantic,
            ComparisonType comparisonType,
            string encryptionKey,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            Codice.CM.Common.RevisionInfo srcRevision = ObjectFinder.FindRevision(
                organization, repId, srcRevId, seid, methodCall);

            // A missing source revision returns null before the destination is looked up.
            if (srcRevision == null)
                return null;

            Codice.CM.Common.RevisionInfo dstRevision = ObjectFinder.FindRevision(
                organization, repId, dstRevId, seid, methodCall);

            if (dstRevision == null)
                return null;

            ChangesetInfo csetInfo = ObjectFinder.FindChangeset(
                organization, repId, dstRevision.Changeset, seid, methodCall);

            // The destination revision's changeset supplies the branch, the path context and the
            // comment.
            if (csetInfo == null)
                return null;

            // Only the destination changeset's branch is looked up, and both SrcRev and DstRev
            // below report that branch name.
            BranchInfo branchInfo = ObjectFinder.FindBranch(
                organization, repId, csetInfo.BranchId, seid, methodCall);

            // Both owners are resolved in one call; the indexer below relies on the dictionary
            // containing each owner SEID.
            Dictionary<SEID, string> names = mSeidNameResolver
                .ResolveSeidNames(organization, new[] { srcRevision.Owner, dstRevision.Owner });

            // The path is the item's location in the destination changeset's tree, so it reflects
            // the destination name.
            string path = ObjectFinder.FindItemPathInCsetTree(
                organization, repId, dstRevision.ItemId, csetInfo, seid, methodCall);

            // The extension is passed to the content fetch for both revisions.
            string extension = Path.GetExtension(path);

            IDataDecryptor decryptor = encryptionKey != null ?
                new AesEncryptionService(encryptionKey, EnumCompressionType.Aes128) : null;

            // Source content is fetched first; if it comes back empty the destination is never
            // fetched and an empty diff model is used.
            TextDiffModel diffModel = DiffTextFiles(
                () => RevisionsQuery.GetRevisionContentFile(
                    organization, orgId, repId, srcRevId, extension, decryptor, seid, methodCall),
                () => RevisionsQuery.GetRevisionContentFile(
                    organization, orgId, repId, dstRevId, extension, decryptor, seid, methodCall),
                isSemantic,
                GetComparisonMethodTypes(comparisonType));

            // Changeset ids are narrowed from the revision's value to int for the response model.
            return new RevisionDiffModel()
            {
                SrcRev = new RevisionInfo()
                {
                    Branch = branchInfo.BranchName,
                    Changeset = (int)srcRevision.Changeset,
                    Owner = names[srcRevision.Owner]
                },
                DstRev = new RevisionInfo()
                {
                    Branch = branchInfo.BranchName,
                    Changeset = (int)dstRevision.Changeset,
                    Owner = names[dstRevision.Owner]
                },
                DiffInfo = diffModel,
                Path = path,
                Comment = csetInfo.Comment
            };
        }

        /// <summary>
        /// Diffs the data file an xlink path yields in two changesets; only the changeset ids and
        /// path describe the sides, with no branch or owner. Comparison is fixed to non-semantic,
        /// ignoring end-of-line and whitespace.
        /// </summary>
        RevisionDiffModel IDiffQuery.DiffXlinks(string organization, RepId repId, int srcCsetId, int dstCsetId, string path, SEID seid, PlasticMethodCall methodCall)
        {
            return new RevisionDiffModel()
            {
                SrcRev = new RevisionInfo()
                {
                    Changeset = srcCsetId
                },
                DstRev = new RevisionInfo()
                {
                    Changeset = dstCsetId
                },
                Path = path,
                DiffInfo = DiffTextFiles(
                    () => XlinkQuery.GetDataFile(organization, repId, srcCsetId, path, seid, methodCall),
                    () => XlinkQuery.GetDataFile(organization, repId, dstCsetId, path, seid, methodCall), 
                    false,
                    ClientDiffs.ComparisonMethodTypes.IgnoreEolWhiteSpaces)
            };
        }

        /// <summary>
        /// Fetches each side lazily as a file path, compares them, then deletes both files. The
        /// delegates let a caller skip the destination download when the source yields nothing.
        /// </summary>
        private static TextDiffModel DiffTextFiles(
            Func<string> getSourceFile,
            Func<string> getDestinationFile,
            bool isSemantic = false,
            ClientDiffs.ComparisonMethodTypes comparisonMethodTypes =
                ClientDiffs.ComparisonMethodTypes.IgnoreEolWhiteSpaces)
        {
            // The source delegate runs before the destination one, so any content fetch error on
            // the source side surfaces first.
            string sourceFile = getSourceFile();

            // A null or empty path means no source content, and an empty diff model is returned.
            if (string.IsNullOrEmpty(sourceFile))
                return Diff.GetEmptyTextDiffModel();

            // Fetched only after the source produced a path.
            string destinationFile = getDestinationFile();

            if (string.IsNullOrEmpty(destinationFile))
                return Diff.GetEmptyTextDiffModel();

            // The finally block runs whether Diff.Get returns or throws, so both files are deleted
            // after every comparison attempt that reaches this point.
            try
            {
                return Diff.Get(sourceFile, destinationFile, isSemantic, comparisonMethodTypes);
            }
            finally
            {
                // Deleting the files after the comparison makes the returned TextDiffModel the
                // only result; the content files are not kept.
                File.Delete(sourceFile);
                File.Delete(destinationFile);
            }
        }

        /// <summary>
        /// Translates the web API comparison option into the client diff enum, one value for each
        /// of the four supported options.
        /// </summary>
        static ClientDiffs.ComparisonMethodTypes GetComparisonMethodTypes(ComparisonType comparisonType)
        {
            switch (comparisonType)
            {
                case ComparisonType.IgnoreEol:
                    return ClientDiffs.ComparisonMethodTypes.IgnoreEol;

                case ComparisonType.IgnoreWhiteSpaces:
                    return ClientDiffs.ComparisonMethodTypes.IgnoreWhiteSpaces;

                case ComparisonType.IgnoreEolWhiteSpaces:
                    return ClientDiffs.ComparisonMethodTypes.IgnoreEolWhiteSpaces;

                case ComparisonType.NotIgnore:
                    return ClientDiffs.ComparisonMethodTypes.NotIgnore;

                // Any other value, such as an undefined number cast to the enum, raises
                // NotSupportedException naming that value.
                default:
                    throw new NotSupportedException($"Unsupported comparison method type model {comparisonType}");
            }
        }

        /// <summary>
        /// One resolver per DiffQuery instance is shared by every method here and handed to
        /// DiffBuilder, so all owner names come from the same resolver.
        /// </summary>
        readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
