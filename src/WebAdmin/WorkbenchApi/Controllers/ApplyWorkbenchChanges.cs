/*
 * Replays a list of workbench differences onto a connected workspace's change tree, against a
 * given checkout branch. Apply first makes sure the connection metadata holds a ChangedTree,
 * seeding it from WorkspaceTree if needed. It then sorts the differences by status into deletions,
 * additions, changes and moves. The first three groups go to ApplyLocalChanges in that order, and
 * moves are applied last through TreeOperations.Move on both trees. Every step shares the same
 * connection metadata and the same ordinal path comparison.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Server;
using Codice.CM.Server.CloudWorkspace;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class ApplyWorkbenchChanges
    {
        internal static void Apply(
            uint orgId,
            RepId workbenchRepId,
            List<Difference> diffs,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            BranchInfo coBranch,
            SEID user)
        {
            // ChangedTree is built from the workspace tree only when it is absent, so a tree that
            // already holds earlier edits is kept and the later steps never receive null.
            if (uvcsConnection.Metadata.ChangedTree == null)
            {
                uvcsConnection.Metadata.ChangedTree =
                    ConvertToWorkspaceTreeChangedNode.FromTreeNode(
                        uvcsConnection.Metadata.WorkspaceTree);
            }

            // Each addition carries the revision type taken from the difference's RevInfo, while
            // its local id is always null here.
            List<(string Path, EnumRevisionType Type, int? LocalId)> added = new List<(string, EnumRevisionType, int?)>();
            List<string> deleted = new List<string>();
            List<string> changed = new List<string>();
            List<Difference> moved = new List<Difference>();

            foreach (var diff in diffs)
            {
                // Statuses other than these four match no case and are dropped without error.
                switch(diff.Status)
                {
                    case Difference.DiffNodeStatus.Deleted:
                        deleted.Add(diff.Path);
                        break;
                    case Difference.DiffNodeStatus.Added:
                        added.Add((diff.Path, diff.RevInfo.Type, null));
                        break;
                    case Difference.DiffNodeStatus.Changed:
                        changed.Add(diff.Path);
                        break;
                    case Difference.DiffNodeStatus.Moved:
                        moved.Add(diff);
                        break;
                }
            }

            // Ordinal comparison is case-sensitive, so "/Src/a.txt" and "/src/a.txt" count as
            // different paths in every step below.
            StringComparison pathComparison = StringComparison.Ordinal;

            ApplyLocalChanges.ApplyDeleted(
                orgId,
                deleted,
                workbenchRepId,
                uvcsConnection,
                coBranch,
                user,
                pathComparison,
                Constants.IMPLICIT_TRANSACTION,
                false);

            ApplyLocalChanges.ApplyAdded(
                orgId,
                added,
                workbenchRepId,
                uvcsConnection,
                coBranch,
                user,
                pathComparison,
                Constants.IMPLICIT_TRANSACTION,
                false);

            ApplyLocalChanges.ApplyChanged(
                orgId,
                changed,
                workbenchRepId,
                uvcsConnection,
                coBranch,
                user,
                pathComparison,
                Constants.IMPLICIT_TRANSACTION,
                false,
                false,
                null);

            foreach (var diff in moved)
            {
                // The cast expects every Moved difference to be a DiffMoved, and any other type
                // throws InvalidCastException.
                var diffMoved = (DiffMoved)diff;

                // Each move goes from SrcPath to the new Path and is applied only after the
                // deletions, additions and changes have been handled.
                TreeOperations.Move(
                    diffMoved.SrcPath,
                    diffMoved.Path,
                    uvcsConnection.Metadata.ChangedTree,
                    uvcsConnection.Metadata.WorkspaceTree,
                    pathComparison,
                    null);
            }
        }
    }
}
