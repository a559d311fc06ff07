/*
 * Builds the web API's diff models between two changesets of a repository. In the first path, the
 * ExtendedDiff* methods turn a changeset, label or branch into a source and destination changeset
 * id. They run DiffChangesetCmdImpl with extended merge info and pass the ClientDiff list to
 * RevisionInfoCodeReviewAdapter, which sorts entries into status lists, refactor groups and merge
 * groups. The results are mapped to DiffRevisionModel, and header fields are filled from the input
 * objects. In the second path, BuildDiff runs the item handler's diff, maps the plain differences,
 * then walks changed xlinks breadth-first, diffing each linked repository and prefixing its paths.
 * Server calls run through AuthenticatedCall.RunForOrganization with logging off, and handlers are
 * fetched by name from ServiceGarage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PlasticGui.Diff;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.ExternalHandlerAdapters;
using Codice.Utils;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

using RevisionInfo = Codice.CM.Common.RevisionInfo;
using RevisionType = WebAdmin.WebApi.Models.RevisionType;

namespace WebAdmin.WebApi.Controllers.Queries
{
    static class DiffBuilder
    {
        /// <summary>
        /// Diffs a changeset against its parent, so the range is changeset.ParentId to
        /// changeset.ChangesetId, and describes the result with the changeset's own owner, comment
        /// and time.
        /// </summary>
        internal static ExtendedDiffModel ExtendedDiffChangeset(
            string organization,
            RepId repId,
            ChangesetInfo changeset,
            SeidNameResolver seidNameResolver,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // The organization id is resolved from the name outside the authenticated call and
            // captured by the repository lookup closure below.
            var orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            // This server's machine name is passed as the client machine to the repository lookup.
            string clientMachine = CmEnvironment.MachineName;

            // The repository lookup runs under the caller's SEID and method call; repInfo feeds
            // both the diff and the Repository header field.
            RepositoryInfo repInfo = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall, () =>
                {
                    var repHandler = GetRepositoryHandler();
                    return repHandler.GetRepositoryInfo(
                        orgId, repId, seid, clientMachine);
                },
                doWriteLog: false);

            // Source is the parent changeset, so the listed changes are exactly the ones this
            // changeset introduced; each diff call gets a fresh ServerItemHandlerProvider.
            var diffs = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetChangesetsDifferencesForWebApi(
                    repInfo,
                    changeset.ParentId,
                    changeset.ChangesetId,
                    new ServerItemHandlerProvider()),
                doWriteLog: false);

            // BuildExtendedDiffModel fills only the category lists and groups; every header field
            // is assigned afterwards on the returned object.
            ExtendedDiffModel result = BuildExtendedDiffModel(
                organization,
                diffs,
                changeset.ParentId,
                changeset.ChangesetId,
                seid,
                methodCall);

            // The owner SEID is turned into a display name through the injected resolver.
            result.Author = seidNameResolver.ResolveSeidName(
                organization,
                changeset.Owner);
            result.Comment = changeset.Comment;
            // Changeset ids appear as text in Destination and Source, e.g. changeset 42 with
            // parent 41 gives Destination "42" and Source "41".
            result.Destination = changeset.ChangesetId.ToString();
            result.DestinationId = changeset.ChangesetId;
            result.Source = changeset.ParentId.ToString();
            result.Repository = repInfo.Name;
            result.ObjectType = DiffObject.Changeset;
            result.Timestamp = changeset.UtcTimeStamp;
            return result;
        }

        /// <summary>
        /// Diffs the changeset a label points at against that changeset's parent, but names the
        /// destination after the label (name, id, owner, comment, time).
        /// </summary>
        internal static ExtendedDiffModel ExtendedDiffLabel(
            string organization,
            RepId repId,
            MarkerInfo label,
            SeidNameResolver seidNameResolver,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // The label only carries a changeset id, so the full ChangesetInfo is looked up first
            // to get its parent.
            ChangesetInfo changeset = ObjectFinder.FindChangeset(
                organization,
                repId,
                label.Changeset,
                seid,
                methodCall);

            // A label whose changeset cannot be found yields null, before any repository lookup or
            // diff is done.
            if (changeset == null)
                return null;

            var orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            string clientMachine = CmEnvironment.MachineName;

            RepositoryInfo repInfo = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall, () =>
                {
                    var repHandler = GetRepositoryHandler();
                    return repHandler.GetRepositoryInfo(
                        orgId, repId, seid, clientMachine);
                },
                doWriteLog: false);

            var diffs = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetChangesetsDifferencesForWebApi(
                    repInfo,
                    changeset.ParentId,
                    changeset.ChangesetId,
                    new ServerItemHandlerProvider()),
                doWriteLog: false);

            ExtendedDiffModel result = BuildExtendedDiffModel(
                organization,
                diffs,
                changeset.ParentId,
                changeset.ChangesetId,
                seid,
                methodCall);

            result.Author = seidNameResolver.ResolveSeidName(
                organization,
                label.Owner);
            result.Comment = label.Comment;
            // The diff range is changeset-based while Destination and DestinationId come from the
            // label, so callers see the label name rather than a number.
            result.Destination = label.Name;
            result.DestinationId = label.Id;
            result.Source = changeset.ParentId.ToString();
            // The source side is the parent changeset, shown as its number in text and as its id.
            result.SourceId = changeset.ParentId;
            result.Repository = repInfo.Name;
            result.ObjectType = DiffObject.Label;
            result.Timestamp = label.UtcTimeStamp;
            return result;
        }

        /// <summary>
        /// Diffs the changesets behind two labels, from the source label's changeset to the
        /// destination label's changeset, with both label names as Source and Destination.
        /// </summary>
        internal static ExtendedDiffModel ExtendedDiffLabels(
            string organization,
            RepId repId,
            MarkerInfo sourceLabel,
            MarkerInfo destinationLabel,
            SeidNameResolver seidNameResolver,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            var orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            string clientMachine = CmEnvironment.MachineName;

            // Unlike ExtendedDiffLabel, the repository is looked up before the changesets are
            // resolved, so the lookup happens even when the method later returns null.
            RepositoryInfo repInfo = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall, () =>
                {
                    var repHandler = GetRepositoryHandler();
                    return repHandler.GetRepositoryInfo(
                        orgId, repId, seid, clientMachine);
                },
                doWriteLog: false);

            // Each label is resolved to its changeset; the two lookups are independent.
            ChangesetInfo destination = ObjectFinder.FindChangeset(
                organization,
                repId,
                destinationLabel.Changeset,
                seid,
                methodCall);

            ChangesetInfo source = ObjectFinder.FindChangeset(
                organization,
                repId,
                sourceLabel.Changeset,
                seid,
                methodCall);

            // If either label's changeset cannot be found, no diff is attempted and null is
            // returned.
            if (source == null || destination == null)
                return null;

            // The order matters: changes are reported as going from the source label's changeset
            // to the destination label's changeset.
            var diffs = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetChangesetsDifferencesForWebApi(
                    repInfo,
                    source.ChangesetId,
                    destination.ChangesetId,
                    new ServerItemHandlerProvider()),
                doWriteLog: false);

            ExtendedDiffModel result = BuildExtendedDiffModel(
                organization,
                diffs,
                source.ChangesetId,
                destination.ChangesetId,
                seid,
                methodCall);

            // Author, comment and timestamp describe the destination label, not the source.
            result.Author = seidNameResolver.ResolveSeidName(
                organization,
                destinationLabel.Owner);
            result.Comment = destinationLabel.Comment;
            result.Destination = destinationLabel.Name;
            result.DestinationId = destinationLabel.Id;
            result.Source = sourceLabel.Name;
            result.SourceId = sourceLabel.Id;
            result.Repository = repInfo.Name;
            result.ObjectType = DiffObject.Label;
            result.Timestamp = destinationLabel.UtcTimeStamp;
            return result;
        }

        /// <summary>
        /// Diffs a branch from the changeset it starts from up to its head changeset; with
        /// pendingToIntegrate the start point becomes the common ancestor with the parent branch
        /// when one can be found.
        /// </summary>
        internal static ExtendedDiffModel ExtendedDiffBranch(
            string organization,
            RepId repId,
            BranchInfo brInfo,
            SeidNameResolver seidNameResolver,
            bool pendingToIntegrate,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            var orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            string clientMachine = CmEnvironment.MachineName;

            RepositoryInfo repInfo = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall, () =>
                {
                    var repHandler = GetRepositoryHandler();
                    return repHandler.GetRepositoryInfo(
                        orgId, repId, seid, clientMachine);
                },
                doWriteLog: false);

            // brInfo.Changeset is the branch head, used as the destination of the diff.
            ChangesetInfo destination = ObjectFinder.FindChangeset(
                organization,
                repId,
                brInfo.Changeset,
                seid,
                methodCall);

            // The branch's parent changeset gives the default source, so by default the diff
            // covers all changes made on the branch.
            ChangesetInfo brStartInfo = ObjectFinder.FindBranchParentChangeset(
                organization, repId, brInfo.Id, seid, methodCall);

            long sourceChangesetId = brStartInfo.ChangesetId;
            if (pendingToIntegrate)
            {
                // If the common ancestor cannot be determined, SourceChangesetId returns the value
                // passed in, so the branch start changeset stays the source.
                sourceChangesetId = SourceChangesetId(organization, brInfo,
                    seid, methodCall, repInfo, sourceChangesetId);
            }

            // A source id of -1 or a missing head changeset means there is nothing to diff, and
            // null is returned.
            if (sourceChangesetId == -1 || destination == null)
                return null;

            var diffs = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetChangesetsDifferencesForWebApi(
                    repInfo,
                    sourceChangesetId,
                    destination.ChangesetId,
                    new ServerItemHandlerProvider()),
                doWriteLog: false);

            ExtendedDiffModel result = BuildExtendedDiffModel(
                organization,
                diffs,
                sourceChangesetId,
                destination.ChangesetId,
                seid,
                methodCall);

            // The header describes the branch: its owner, comment, name and id.
            result.Author = seidNameResolver.ResolveSeidName(
                organization,
                brInfo.Owner);
            result.Comment = brInfo.Comment;
            result.Destination = brInfo.Name;
            result.DestinationId = brInfo.BranchId;
            result.Repository = repInfo.Name;
            result.ObjectType = DiffObject.Branch;
            // The timestamp comes from the head changeset, not from the branch object.
            result.Timestamp = destination.UtcTimeStamp;
            return result;
        }

        /// <summary>
        /// Diffs two explicitly given changesets in the given order; both are already resolved, so
        /// no lookup or null check is done here.
        /// </summary>
        internal static ExtendedDiffModel ExtendedDiffChangesets(
            string organization,
            RepId repId,
            ChangesetInfo srcCsetInfo,
            ChangesetInfo dstCsetInfo,
            SeidNameResolver seidNameResolver,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            var orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            string clientMachine = CmEnvironment.MachineName;

            // The repository lookup is the only server call before the diff; repInfo.Name becomes
            // the Repository field.
            RepositoryInfo repInfo = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall, () =>
                {
                    var repHandler = GetRepositoryHandler();
                    return repHandler.GetRepositoryInfo(
                        orgId, repId, seid, clientMachine);
                },
                doWriteLog: false);

            var diffs = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetChangesetsDifferencesForWebApi(
                    repInfo,
                    srcCsetInfo.ChangesetId,
                    dstCsetInfo.ChangesetId,
                    new ServerItemHandlerProvider()),
                doWriteLog: false);

            ExtendedDiffModel result = BuildExtendedDiffModel(
                organization,
                diffs,
                srcCsetInfo.ChangesetId,
                dstCsetInfo.ChangesetId,
                seid,
                methodCall);

            // Author, comment and timestamp come from the destination changeset.
            result.Author = seidNameResolver.ResolveSeidName(
                organization,
                dstCsetInfo.Owner);
            result.Comment = dstCsetInfo.Comment;
            result.Destination = dstCsetInfo.ChangesetId.ToString();
            result.DestinationId = dstCsetInfo.ChangesetId;
            result.Source = srcCsetInfo.ChangesetId.ToString();
            result.SourceId = srcCsetInfo.ChangesetId;
            result.Repository = repInfo.Name;
            result.ObjectType = DiffObject.Changeset;
            result.Timestamp = dstCsetInfo.UtcTimeStamp;
            return result;
        }

        /// <summary>
        /// Diffs the head changeset of one branch against the head of another; with
        /// pendingToIntegrate the source may be replaced by a common ancestor.
        /// </summary>
        internal static ExtendedDiffModel ExtendedDiffBranches(
            string organization,
            RepId repId,
            BranchInfo sourceBranch,
            BranchInfo destinationBranch,
            SeidNameResolver seidNameResolver,
            bool pendingToIntegrate,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            var orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            string clientMachine = CmEnvironment.MachineName;

            RepositoryInfo repInfo = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall, () =>
                {
                    var repHandler = GetRepositoryHandler();
                    return repHandler.GetRepositoryInfo(
                        orgId, repId, seid, clientMachine);
                },
                doWriteLog: false);

            // Both branch heads are resolved to full changesets; either missing makes the method
            // return null.
            ChangesetInfo destination = ObjectFinder.FindChangeset(
                organization,
                repId,
                destinationBranch.Changeset,
                seid,
                methodCall);

            ChangesetInfo source = ObjectFinder.FindChangeset(
                organization,
                repId,
                sourceBranch.Changeset,
                seid,
                methodCall);

            if (source == null || destination == null)
                return null;

            // By default the source is the source branch's head changeset.
            long sourceChangesetId = source.ChangesetId;
            if (pendingToIntegrate)
            {
                // The common ancestor is computed for the destination branch against its parent
                // branch, falling back to the source head's id when none is found or the lookup
                // throws.
                sourceChangesetId = SourceChangesetId(organization,
                    destinationBranch, seid, methodCall, repInfo,
                    source.ChangesetId);
            }

            var diffs = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetChangesetsDifferencesForWebApi(
                    repInfo,
                    sourceChangesetId,
                    destination.ChangesetId,
                    new ServerItemHandlerProvider()),
                doWriteLog: false);

            ExtendedDiffModel result = BuildExtendedDiffModel(
                organization,
                diffs,
                sourceChangesetId,
                destination.ChangesetId,
                seid,
                methodCall);

            // The header takes owner and comment from the destination branch, and names and ids
            // from both branches.
            result.Author = seidNameResolver.ResolveSeidName(
                organization,
                destinationBranch.Owner);
            result.Comment = destinationBranch.Comment;
            result.Destination = destinationBranch.BranchName;
            result.DestinationId = destinationBranch.BranchId;
            result.Source = sourceBranch.BranchName;
            result.SourceId = sourceBranch.BranchId;
            result.Repository = repInfo.Name;
            result.ObjectType = DiffObject.Branch;
            // The timestamp is the destination head changeset's time.
            result.Timestamp = destination.UtcTimeStamp;
            return result;
        }

        /// <summary>
        /// Runs the client diff command between two changesets and asks for extended merge
        /// information, which carries the merge links that later come back as merge groups.
        /// </summary>
        static List<ClientDiff> GetChangesetsDifferencesForWebApi(
            RepositoryInfo repInfo,
            long sourceCsetId,
            long destinationCsetId,
            IItemHandlerProvider itemHandlerProvider)
        {
            // The command is built with a null argument and used for this single diff only.
            DiffChangesetCmdImpl cmd = new DiffChangesetCmdImpl(null);
            return cmd.Diff(
                repInfo,
                sourceCsetId,
                destinationCsetId,
                DiffModifiers.ExtendedMergeInfo,
                itemHandlerProvider);
        }

        /// <summary>
        /// Returns the common ancestor of the branch with its parent branch, or changesetId when
        /// none is found. Example: if the ancestor resolves to 120, the result is 120; if the
        /// lookup fails or yields -1, a passed-in 87 is returned unchanged.
        /// </summary>
        static long SourceChangesetId(
            string organization,
            BranchInfo sourceBranch,
            SEID seid,
            PlasticMethodCall methodCall,
            RepositoryInfo repInfo,
            long changesetId)
        {
            // -1 is the "not found" marker; it stays -1 when the lookup throws.
            long commonAncestorId = -1;
            // The lambda writes commonAncestorId through the captured local, so after the call the
            // local holds whatever TryGet produced.
            bool result = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetParentBranchCommonAncestorId(
                    repInfo, sourceBranch,
                    new ItemHandlerServerAdapter(GetItemHandler()),
                    new BranchHandlerServerAdapter(GetBranchHandler()),
                    out commonAncestorId),
                doWriteLog: false);

            // Both the success flag and a real id are required; a true result with -1 still falls
            // back.
            if (result && commonAncestorId != -1)
                return commonAncestorId;

            return changesetId;
        }

        /// <summary>
        /// Wraps GetParentBranchCommonAncestor.TryGet so any exception becomes a false result with
        /// commonAncestorId set to -1, rather than escaping to the diff endpoints.
        /// </summary>
        static bool GetParentBranchCommonAncestorId(
            RepositoryInfo repInfo,
            BranchInfo brInfo,
            IItemHandler itemHandler,
            Codice.CM.Interfaces.IBranchHandler branchHandler,
            out long commonAncestorId)
        {
            try
            {
                return GetParentBranchCommonAncestor.TryGet(
                    repInfo, brInfo, itemHandler, branchHandler,
                    out commonAncestorId);
            }
            catch
            {
                commonAncestorId = -1;
                return false;
            }
        }

        /// <summary>
        /// Turns the raw client diffs into grouped code-review entries and maps each group to web
        /// models; srcCsetId and dstCsetId are only used for xlink entries.
        /// </summary>
        static ExtendedDiffModel BuildExtendedDiffModel(
            string organization,
            List<ClientDiff> clientDiffs,
            long srcCsetId,
            long dstCsetId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // A new BranchResolver is created per call and handed to the adapter.
            BranchResolver branchResolver = new BranchResolver();

            // Entry grouping runs inside the authenticated call, with a null first argument and
            // false as the last flag.
            var diffRevisions = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => RevisionInfoCodeReviewAdapter.CalculateCodeReviewEntries(
                    null, clientDiffs, branchResolver, false),
                doWriteLog: false);

            // Every list here is a LINQ Select, so the mapping to DiffRevisionModel runs only when
            // the result is enumerated, and again each time it is enumerated.
            var result = new ExtendedDiffModel
            {
                Merged = BuildDiffModels(
                    diffRevisions.Merged, DiffNodeStatus.Merged, srcCsetId, dstCsetId),
                Changed = BuildDiffModels(
                    diffRevisions.Changed, DiffNodeStatus.Changed, srcCsetId, dstCsetId),
                Added = BuildDiffModels(
                    diffRevisions.Added, DiffNodeStatus.Added, srcCsetId, dstCsetId),
                Moved = BuildDiffModels(
                    diffRevisions.Moved, DiffNodeStatus.Moved, srcCsetId, dstCsetId),
                Deleted = BuildDiffModels(
                    diffRevisions.Deleted, DiffNodeStatus.Deleted, srcCsetId, dstCsetId),
                FsProtectionChanged = BuildDiffModels(
                    diffRevisions.FsProtectionChanged, DiffNodeStatus.FsProtectionChanged,
                    srcCsetId, dstCsetId),
                RefactorGroups = diffRevisions.RefactorGroups
                    .Select(group => GetDiffRefactorGroup(group, srcCsetId, dstCsetId)),
                MergeGroups = diffRevisions.Merges
                    .Select(group => GetDiffMergeGroup(group, srcCsetId, dstCsetId))
            };

            return result;
        }

        /// <summary>
        /// Maps one refactor group with the same five status lists as the top-level model; refactor
        /// groups have no FsProtectionChanged list.
        /// </summary>
        static DiffRefactorGroup GetDiffRefactorGroup(
            RefactorDifferencesSet refactorDifferencesSet,
            long srcCsetId,
            long dstCsetId)
        {
            return new DiffRefactorGroup
            {
                Merged = BuildDiffModels(
                    refactorDifferencesSet.Merged, DiffNodeStatus.Merged, srcCsetId, dstCsetId),
                Changed = BuildDiffModels(
                    refactorDifferencesSet.Changed, DiffNodeStatus.Changed, srcCsetId, dstCsetId),
                Added = BuildDiffModels(
                    refactorDifferencesSet.Added, DiffNodeStatus.Added, srcCsetId, dstCsetId),
                Moved = BuildDiffModels(
                    refactorDifferencesSet.Moved, DiffNodeStatus.Moved, srcCsetId, dstCsetId),
                Deleted = BuildDiffModels(
                    refactorDifferencesSet.Deleted, DiffNodeStatus.Deleted, srcCsetId, dstCsetId)
            };
        }

        /// <summary>
        /// Maps one merge group, taking its identity from the changeset the merge link comes from
        /// and its entries from the group's merge lists.
        /// </summary>
        static DiffMergeGroup GetDiffMergeGroup(
            MergedDifferenceSet mergedDifferenceSet,
            long srcCsetId,
            long dstCsetId)
        {
            // The link's source object is cast to ChangesetInfo; any other type throws
            // InvalidCastException.
            ChangesetInfo fromChangesetInfo =
                (ChangesetInfo)mergedDifferenceSet.Link.SourceObject;

            // ItemId holds the source changeset id, and BranchId is that changeset's branch.
            return new DiffMergeGroup
            {
                ItemId = fromChangesetInfo.ChangesetId,
                BranchName = mergedDifferenceSet.BranchName,
                BranchId = fromChangesetInfo.BranchId,
                RepoName = mergedDifferenceSet.RepSpec.ToString(),
                Changed = BuildDiffModels(
                    mergedDifferenceSet.MergeChanged,
                    DiffNodeStatus.Changed,
                    srcCsetId,
                    dstCsetId),
                Added = BuildDiffModels(
                    mergedDifferenceSet.MergeAdded,
                    DiffNodeStatus.Added,
                    srcCsetId,
                    dstCsetId),
                Merged = BuildDiffModels(
                    mergedDifferenceSet.Merged,
                    DiffNodeStatus.Merged,
                    srcCsetId,
                    dstCsetId),
                Moved = BuildDiffModels(
                    mergedDifferenceSet.MergeMoved,
                    DiffNodeStatus.Moved,
                    srcCsetId,
                    dstCsetId),
                Deleted = BuildDiffModels(
                    mergedDifferenceSet.MergeDeleted,
                    DiffNodeStatus.Deleted,
                    srcCsetId,
                    dstCsetId)
            };
        }

        /// <summary>
        /// Maps entries lazily, one model per entry: entries with xlink data go to the xlink
        /// builder, which also needs the diff's changeset range, while the rest map from their
        /// revisions.
        /// </summary>
        static IEnumerable<DiffRevisionModel> BuildDiffModels(
            IEnumerable<DiffViewEntry> differences,
            DiffNodeStatus status,
            long srcCsetId,
            long dstCsetId)
        {
            return differences.Select(diff =>
                diff.HasAnyXlinkEntry()
                    ? BuildXlinkDiffRevisionModel(diff, status, srcCsetId, dstCsetId)
                    : BuildDiffRevisionModel(diff, status));
        }

        /// <summary>
        /// Builds the model for an xlink entry; it has no item or revision ids, only the xlink data
        /// and the changeset pair the xlink is shown against.
        /// </summary>
        static DiffRevisionModel BuildXlinkDiffRevisionModel(
            DiffViewEntry diffViewEntry,
            DiffNodeStatus status,
            long parentSrcCsetId,
            long parentDstCsetId)
        {
            // For an OnlyLeft entry the data comes from Left, otherwise from Right. Either way
            // it must be xlink data, or the cast throws.
            var xlink = (CodeReviewXlinkData)GetCodeReviewData(diffViewEntry);

            // An added xlink has no source side and a deleted one no destination side, so those
            // get -1. Example: with range 10 to 12, Added gives SrcCset -1 and DstCset 12.
            long srcCset = status != DiffNodeStatus.Added ? parentSrcCsetId : -1;
            long dstCset = status != DiffNodeStatus.Deleted ? parentDstCsetId : -1;

            // ItemId is fixed at -1, and LeftData and RightData are null on a side that holds no
            // xlink data.
            var result = new DiffRevisionModel
            {
                MountId = diffViewEntry.Mount.Id.Id,
                ItemId = -1,
                Status = status,
                RepoName = diffViewEntry.Mount.RepSpec.Name,
                Path = diffViewEntry.Path,
                Timestamp = GetTimestamp(diffViewEntry, status),
                Type = RevisionType.Xlink,
                Xlink = new DiffRevisionModel.XlinkInfo
                {
                    Data = xlink.XlinkData,
                    LeftData = (diffViewEntry.Left as CodeReviewXlinkData)?.XlinkData,
                    RightData = (diffViewEntry.Right as CodeReviewXlinkData)?.XlinkData,
                    Path = diffViewEntry.Path,
                    SrcCset = srcCset,
                    DstCset = dstCset
                }
            };

            return result;
        }

        /// <summary>
        /// Maps a regular entry, taking source and destination revision fields from the left and
        /// right sides and the item id from the side GetCodeReviewData picks.
        /// </summary>
        static DiffRevisionModel BuildDiffRevisionModel(
            DiffViewEntry diffViewEntry,
            DiffNodeStatus status)
        {
            // The source revision comes from the left side, except for moves, which may fall back
            // to the right.
            var srcRev = GetSourceRev(diffViewEntry, status);
            // The right side may be missing, and then every Dst field stays null.
            var dstRev = diffViewEntry.Right?.Revision;

            CodeReviewData codeReviewData = GetCodeReviewData(diffViewEntry);
            // For OnlyLeft entries the item id comes from the left side, otherwise from the right.
            long itemId = codeReviewData.Revision.ItemId;

            var result = new DiffRevisionModel
            {
                MountId = diffViewEntry.Mount.Id.Id,
                ItemId = itemId,
                SourceRev = srcRev?.Id,
                SourceRevSize = srcRev?.Size,
                SourceChangeset = srcRev?.Changeset,
                SourceBranch = srcRev?.BranchId,
                DstRev = dstRev?.Id,
                DstRevSize = dstRev?.Size,
                DstChangeset = dstRev?.Changeset,
                DstBranch = dstRev?.BranchId,
                Path = diffViewEntry.Path,
                SrcPath = (diffViewEntry as MovedCodeReviewEntry)?.MovedFromPath,
                RepoName = diffViewEntry.Mount.RepSpec.Name,
                Status = status,
                Type = GetRevisionType(diffViewEntry),
                Timestamp = GetTimestamp(diffViewEntry, status)
            };

            return result;
        }

        /// <summary>
        /// For moves, the left revision is used when present, otherwise the right; every other
        /// status uses the left revision, which may be null.
        /// </summary>
        static RevisionInfo GetSourceRev(
            DiffViewEntry diffViewEntry,
            DiffNodeStatus status)
        {
            if (status == DiffNodeStatus.Moved)
                return diffViewEntry.Left.Revision ?? diffViewEntry.Right.Revision;

            return diffViewEntry.Left.Revision;
        }

        /// <summary>
        /// The timestamp is the source-side revision's time; for moves it falls back to the right
        /// side, and with no usable revision it is DateTime.MinValue.
        /// </summary>
        static System.DateTime GetTimestamp(
            DiffViewEntry entry,
            DiffNodeStatus status)
        {
            if (status == DiffNodeStatus.Moved)
            {
                RevisionInfo srcRev = entry.Left?.Revision ?? entry.Right?.Revision;
                if (srcRev == null)
                    return System.DateTime.MinValue;

                return srcRev.UtcTimeStamp;
            }

            // For example, an added entry with no left revision gets DateTime.MinValue.
            return entry.Left?.Revision?.UtcTimeStamp ?? System.DateTime.MinValue;
        }

        /// <summary>
        /// An OnlyLeft entry describes its item through the left side. All other kinds use the
        /// right side.
        /// </summary>
        static CodeReviewData GetCodeReviewData(DiffViewEntry diffViewEntry)
        {
            return diffViewEntry.Type == EnumCodeReviewEntryType.OnlyLeft
                ? diffViewEntry.Left
                : diffViewEntry.Right;
        }

        /// <summary>
        /// Maps the data type of the entry's describing side to the web RevisionType; only
        /// directories, text files, binary files and symlinks are accepted.
        /// </summary>
        static RevisionType GetRevisionType(DiffViewEntry diffViewEntry)
        {
            CodeReviewData codeReviewData = GetCodeReviewData(diffViewEntry);

            switch (codeReviewData.DataType)
            {
                case EnumRevisionType.enDirectory:
                    return RevisionType.Directory;
                case EnumRevisionType.enTextFile:
                    return RevisionType.TextFile;
                case EnumRevisionType.enBinaryFile:
                    return RevisionType.BinaryFile;
                case EnumRevisionType.enSymLink:
                    return RevisionType.SymLink;
            }

            // Any other data type throws ArgumentOutOfRangeException.
            throw new System.ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Builds a RepositorySpec from the repository's name and server.
        /// </summary>
        static RepositorySpec GetRepositorySpec(RepositoryInfo repInfo)
        {
            return RepositorySpec.BuildFromNameAndResolvedServer(
                repInfo.Name, repInfo.Server);
        }

        /// <summary>
        /// Second diff path: diffs two changesets with the server item handler, adds the contents
        /// of changed xlinks, and returns the entries grouped by status into named categories.
        /// </summary>
        internal static IEnumerable<DiffCategoryModel> BuildDiff(
            string organization,
            RepId repId,
            string repName,
            long srcCsetId,
            long dstCsetId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // One item handler serves the top-level diff and every xlinked repository diff.
            var itemHandler = GetItemHandler();

            // The diffs are enumerated twice, once for regular entries and once for xlinks, so
            // they are held as a list.
            List<Difference> diffs = RunDiff(
                organization,
                seid,
                repId,
                srcCsetId,
                dstCsetId,
                itemHandler,
                methodCall).ToList();

            // Top-level entries use repName and an empty base path, so their paths are kept as the
            // server reports them.
            IEnumerable<DiffRevisionModel> diffRevisions = BuildDiffRevisions(
                diffs,
                repName,
                string.Empty);

            // GetXlinkDiffs runs to completion here and builds its list immediately; its entries
            // come after the top-level ones.
            diffRevisions = diffRevisions.Concat(GetXlinkDiffs(
                organization,
                seid,
                repName,
                FilterDiffXlink(diffs),
                srcCsetId,
                dstCsetId,
                itemHandler,
                methodCall));

            // Only statuses that occur produce a category, named after the enum value (e.g.
            // "Added"); GroupBy keeps the order in which each status first appears.
            return diffRevisions
                .GroupBy(diff => diff.Status)
                .Select(group => new DiffCategoryModel
                {
                    Name = group.Key.ToString(),
                    Files = group
                });
        }

        /// <summary>
        /// Runs the item handler's diff for one repository between two changesets, with no
        /// modifiers, under the implicit transaction, and returns its Diffs list.
        /// </summary>
        static List<Difference> RunDiff(
            string organization,
            SEID seid,
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            IServerItemHandler itemHandler,
            PlasticMethodCall methodCall)
        {
            // The organization id is resolved inside the authenticated call, and the same method
            // serves both the main repository and xlinked ones.
            var diffResult = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => itemHandler.Diff(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId,
                    srcCsetId,
                    dstCsetId,
                    DiffModifiers.None,
                    null,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName),
                doWriteLog: false);

            return diffResult.Diffs;
        }

        /// <summary>
        /// Walks changed xlinks breadth-first. Each queue item pairs an xlink with its parent
        /// context: repository, path and changeset range. Every xlink adds one row. When it can be
        /// resolved and its content changed, the linked repository is diffed and its nested xlinks
        /// are queued in turn.
        /// </summary>
        static IEnumerable<DiffRevisionModel> GetXlinkDiffs(
            string organization,
            SEID seid,
            string baseRepoName,
            IEnumerable<DiffXlinkChanged> diffXlinks,
            long srcCsetId,
            long dstCsetId,
            IServerItemHandler itemHandler,
            PlasticMethodCall methodCall)
        {
            List<DiffRevisionModel> xlinkDiffs = new List<DiffRevisionModel>();

            IServerRepositoryHandler repositoryHandler = GetRepositoryHandler();

            // Top-level xlinks start with the base repository, the requested changeset range and
            // the default empty parent path.
            Queue<Tuple<DiffXlinkChanged, XlinkDiffTreeInfo>> diffs =
                new Queue<Tuple<DiffXlinkChanged, XlinkDiffTreeInfo>>(
                    diffXlinks.Select(diffXlink => new Tuple<DiffXlinkChanged, XlinkDiffTreeInfo>(
                        diffXlink,
                        new XlinkDiffTreeInfo
                        {
                            ParentRepoName = baseRepoName,
                            ParentSrcCset = srcCsetId,
                            ParentDstCset = dstCsetId,
                        })));

            while (diffs.Count > 0)
            {
                var (xlink, xlinkDiffTreeInfo) = diffs.Dequeue();

                // Resolution happens before the row is added, but the row is added whether or not
                // it succeeds.
                ResolvedXlinkInfo resolvedXlink = ResolveXlink(
                    organization,
                    seid,
                    xlink,
                    itemHandler,
                    repositoryHandler,
                    methodCall);

                xlinkDiffs.Add(BuildXlinkDifference(xlinkDiffTreeInfo, xlink));

                // Descent stops when there is no base xlink to diff from, the xlink could not be
                // resolved, or its content did not change; the row added above still remains.
                if (xlink.BaseXlink == null
                    || !resolvedXlink.IsSolved
                    || !xlink.IsContentChanged)
                    continue;

                // Both xlink ends are mapped from changeset GUID to id through the resolved
                // dictionary; a GUID missing from it throws KeyNotFoundException.
                long baseXlinkId = resolvedXlink.ChangesetIds[
                    xlink.BaseXlink.ChangesetGuid];

                long xlinkId = resolvedXlink.ChangesetIds[
                    xlink.Xlink.ChangesetGuid];

                // The linked repository is diffed from the base xlink's changeset to the current
                // one.
                List<Difference> repoDiffs = RunDiff(
                    organization,
                    seid,
                    resolvedXlink.RepId,
                    baseXlinkId,
                    xlinkId,
                    itemHandler,
                    methodCall);

                // An empty diff adds nothing and queues no nested xlinks.
                if (!repoDiffs.Any())
                    continue;

                // Child entries take the linked repository's name and are prefixed with the xlink
                // path, e.g. xlink "/lib" and child "/src/a.cs" give "/lib/src/a.cs".
                xlinkDiffs.AddRange(BuildDiffRevisions(
                    repoDiffs,
                    xlink.Xlink.RepSpec.Name,
                    xlink.Path));

                // Nested xlink paths are rewritten in place to full paths, so each later level
                // prefixes correctly; the Select runs as the foreach below enumerates it.
                IEnumerable<DiffXlinkChanged> repoDiffXlinks =
                    FilterDiffXlink(repoDiffs)
                        .Select(childXlink => SetDiffXlinkBasePath(childXlink, xlink));

                foreach (DiffXlinkChanged repoDiffXlink in repoDiffXlinks)
                {
                    // The child context records the xlink's full path as ParentPath, which
                    // BuildXlinkDifference strips to get the nested xlink's relative path.
                    diffs.Enqueue(new Tuple<DiffXlinkChanged, XlinkDiffTreeInfo>(repoDiffXlink,
                        new XlinkDiffTreeInfo
                        {
                            ParentPath = xlink.Path,
                            ParentRepoName = xlink.Xlink.RepSpec.Name,
                            ParentSrcCset = baseXlinkId,
                            ParentDstCset = xlinkId,
                        }));
                }
            }

            return xlinkDiffs;
        }

        /// <summary>
        /// Builds the row for one changed xlink: its full path and status, plus an Xlink part whose
        /// path is relative to the parent xlink and whose changesets are the parent range.
        /// </summary>
        static DiffRevisionModel BuildXlinkDifference(
            XlinkDiffTreeInfo xlinkDiffTreeInfo,
            Difference diffXlink)
        {
            DiffNodeStatus status = GetStatus(diffXlink);

            // Added xlinks get no source changeset and deleted ones no destination changeset,
            // shown as -1.
            long srcCset = status != DiffNodeStatus.Added ?
                xlinkDiffTreeInfo.ParentSrcCset : -1;

            long dstCset = status != DiffNodeStatus.Deleted ?
                xlinkDiffTreeInfo.ParentDstCset : -1;

            var xlinkDiffRevision = new DiffRevisionModel
            {
                Status = status,
                RepoName = xlinkDiffTreeInfo.ParentRepoName,
                Path = diffXlink.Path,
                Xlink = new DiffRevisionModel.XlinkInfo
                {
                    Path = diffXlink.Path.Substring(
                        xlinkDiffTreeInfo.ParentPath.Length),
                    SrcCset = srcCset,
                    DstCset = dstCset,
                }
            };

            return xlinkDiffRevision;
        }

        /// <summary>
        /// Keeps only the xlink differences, cast to their concrete type.
        /// </summary>
        static IEnumerable<DiffXlinkChanged> FilterDiffXlink(
            IEnumerable<Difference> diffs)
        {
            return diffs
                .Where(diff => diff is DiffXlinkChanged)
                .Cast<DiffXlinkChanged>();
        }

        /// <summary>
        /// Prefixes the child xlink's path with the parent's path by mutating the child, then
        /// returns the same object.
        /// </summary>
        static DiffXlinkChanged SetDiffXlinkBasePath(
            DiffXlinkChanged target,
            Difference parent)
        {
            target.SetPath(parent.Path + target.Path);
            return target;
        }

        /// <summary>
        /// Finds the repository an xlink points to on this server and maps its changeset GUIDs to
        /// ids; when any step fails, the returned object has IsSolved false and no ids.
        /// </summary>
        static ResolvedXlinkInfo ResolveXlink(
            string organization,
            SEID seid,
            DiffXlinkChanged diffXlink,
            IServerItemHandler itemHandler,
            IServerRepositoryHandler repositoryHandler,
            PlasticMethodCall methodCall)
        {
            ResolvedXlinkInfo result = new ResolvedXlinkInfo();

            // Xlinks without RelativeServer set are not resolved.
            if (!diffXlink.Xlink.RelativeServer)
                return result;

            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            string clientMachine = CmEnvironment.MachineName;

            // The target repository is looked up by the name from the xlink's repository spec.
            RepositoryInfo repInfo = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall, () =>
                {
                    return repositoryHandler.GetRepositoryInfo(
                        orgId, diffXlink.Xlink.RepSpec.Name, seid, clientMachine);
                },
                doWriteLog: false);

            if (repInfo == null)
                return result;

            // Both the current and base xlink are handed to XlinkObjectSolver; a null dictionary
            // means their changesets could not be found.
            Dictionary<System.Guid, long> changesetIds = XlinkObjectSolver
                .SolveChangesets(
                    organization,
                    seid,
                    repInfo.Id,
                    itemHandler,
                    methodCall,
                    diffXlink.Xlink,
                    diffXlink.BaseXlink);

            if (changesetIds == null)
                return result;

            // IsSolved is set only after ChangesetIds and RepId are filled, so callers may rely on
            // both when it is true.
            result.ChangesetIds = changesetIds;
            result.RepId = repInfo.Id;
            result.IsSolved = true;

            return result;
        }

        /// <summary>
        /// Lazily maps the regular differences of one repository, skipping entries IsRelevantDiff
        /// rejects and prefixing each path with basePath.
        /// </summary>
        static IEnumerable<DiffRevisionModel> BuildDiffRevisions(
            IEnumerable<Difference> diffs,
            string repName,
            string basePath)
        {
            return diffs
                .Where(diff => IsRelevantDiff(diff))
                .Select(diff => BuildDiffRevisionModel(diff, repName, basePath));
        }

        /// <summary>
        /// Xlink differences are excluded because GetXlinkDiffs builds their rows, and so are
        /// entries whose only change is file-system protection.
        /// </summary>
        static bool IsRelevantDiff(Difference diff)
        {
            if (diff is DiffXlinkChanged)
                return false;

            return !diff.OnlyChangedItemFsProtection;
        }

        /// <summary>
        /// Maps a plain Difference to a model with revision ids, prefixed paths, status, type and
        /// timestamp; size, changeset and branch fields are left unset.
        /// </summary>
        static DiffRevisionModel BuildDiffRevisionModel(
            Difference diff,
            string repName,
            string basePath)
        {
            var result = new DiffRevisionModel
            {
                ItemId = GetItemId(diff),
                SourceRev = GetSrcRevId(diff),
                DstRev = GetDstRevId(diff),
                Path = basePath + diff.Path,
                SrcPath = GetSrcPath(basePath, diff),
                RepoName = repName,
                Status = GetStatus(diff),
                Type = GetRevisionType(diff),
                Timestamp = diff.RevInfo.UtcTimeStamp,
                MountId = MountPointId.WORKSPACE_ROOT.Id
            };

            return result;
        }

        /// <summary>
        /// Server handlers are looked up by service name and cast, which throws
        /// InvalidCastException if the registered service has another type.
        /// </summary>
        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                "ItemHandler");
        }

        static Codice.CM.Interfaces.IServerBranchHandler GetBranchHandler()
        {
            return (Codice.CM.Interfaces.IServerBranchHandler)
                ServiceGarage.Get().FindExternalService("BranchHandler");
        }

        /// <summary>
        /// Maps the four server statuses Added, Deleted, Moved and Changed; any other status throws
        /// NotSupportedException naming it.
        /// </summary>
        static DiffNodeStatus GetStatus(Difference diff)
        {
            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    return DiffNodeStatus.Added;
                case Difference.DiffNodeStatus.Deleted:
                    return DiffNodeStatus.Deleted;
                case Difference.DiffNodeStatus.Moved:
                    return DiffNodeStatus.Moved;
                case Difference.DiffNodeStatus.Changed:
                    return DiffNodeStatus.Changed;
            }

            throw new System.NotSupportedException(
                $"Unsupported change {diff.Status}");
        }

        /// <summary>
        /// Only directories, text files, binary files and symlinks are mapped; any other revision
        /// type throws NotSupportedException naming it.
        /// </summary>
        static RevisionType GetRevisionType(Difference diff)
        {
            switch (diff.RevInfo.Type)
            {
                case EnumRevisionType.enDirectory:
                    return RevisionType.Directory;
                case EnumRevisionType.enTextFile:
                    return RevisionType.TextFile;
                case EnumRevisionType.enBinaryFile:
                    return RevisionType.BinaryFile;
                case EnumRevisionType.enSymLink:
                    return RevisionType.SymLink;
            }

            throw new System.NotSupportedException(
                $"Unsupported revision type {diff.RevInfo.Type}");
        }

        /// <summary>
        /// Returns the item id when it holds a long, otherwise -1.
        /// </summary>
        static long GetItemId(Difference diff)
        {
            if (diff.ItemId is long itemId)
                return itemId;

            return -1;
        }

        /// <summary>
        /// Picks the source revision id by status. Added has none; Deleted uses RevInfo, which is
        /// the deleted revision. Moves use the moved-from revision, and other changes use Base.
        /// Example: a change from revision 501 to 502 gives source 501 and destination 502.
        /// </summary>
        static long? GetSrcRevId(Difference diff)
        {
            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    return null;
                case Difference.DiffNodeStatus.Deleted:
                    return diff.RevInfo.Id;
                default:
                    DiffMoved diffMoved = diff as DiffMoved;
                    return diffMoved != null
                        ? diffMoved.SrcRevInfo.Id
                        : diff.Base.Id;
            }
        }

        /// <summary>
        /// Deleted entries have no destination revision; otherwise RevInfo is the destination.
        /// </summary>
        static long? GetDstRevId(Difference diff)
        {
            if (diff.Status == Difference.DiffNodeStatus.Deleted)
                return null;

            return diff.RevInfo.Id;
        }

        /// <summary>
        /// Only moves have a source path, prefixed with the same base path as Path; all others
        /// return null.
        /// </summary>
        static string GetSrcPath(string basePath, Difference diff)
        {
            DiffMoved diffMoved = diff as DiffMoved;

            return diffMoved != null
                ? basePath + diffMoved.SrcPath
                : null;
        }

        static IServerRepositoryHandler GetRepositoryHandler()
        {
            return (IServerRepositoryHandler)ServiceGarage.Get()
                .FindExternalService("RepositoryHandler");
        }

        /// <summary>
        /// The parent context for a queued xlink; ParentPath defaults to empty, so top-level xlink
        /// paths pass through BuildXlinkDifference's Substring unchanged.
        /// </summary>
        class XlinkDiffTreeInfo
        {
            internal string ParentRepoName;
            internal string ParentPath = string.Empty;
            internal long ParentSrcCset;
            internal long ParentDstCset;
        }

        /// <summary>
        /// The outcome of resolving one xlink; IsSolved defaults to false, and ChangesetIds and
        /// RepId are meaningful only when it is true.
        /// </summary>
        class ResolvedXlinkInfo
        {
            internal Dictionary<System.Guid, long> ChangesetIds;
            internal RepId RepId;
            internal bool IsSolved;
        }
    }
}
