/*
 * Turns a connection target on a given server, identified as a branch, changeset, shelve or label
 * id, into one changeset id. It then loads that changeset's full tree from the root and the
 * repository's hashing algorithm. Every handler is obtained through the service locator for that
 * server, so the target may be local or remote. A target that cannot be found raises a CmException
 * with a key naming its kind. An unknown target type raises NotSupportedException.
 */
using Codice.CM.Common.Tree;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using System;
using Codice.Utils;

namespace Codice.CM.Server
{
    internal static class ResolveTarget
    {
        internal record Content(int ChangesetId, TreeNode Tree, HashAlgorithmType HashAlgorithm);

        internal static Content Resolve(
            string server, RepId repId,
            Codice.CM.Common.Workspaces.UvcsConnectionTargetType targetType, int targetId)
        {
            var itemHandler = ServiceLocator.GetServiceLocallyOrRemotely<IItemHandler>(
                server, "ItemHandler", ServiceGarage.Get());

            long csId;
            // Each supported case must assign csId before the tree is loaded.
            switch (targetType)
            {
                case Codice.CM.Common.Workspaces.UvcsConnectionTargetType.Branch:
                    var br = ServiceLocator.GetServiceLocallyOrRemotely<IBranchHandler>(
                        server, "BranchHandler", ServiceGarage.Get())
                            .GetBranchInfo(repId, targetId);
                    if (br == null) throw new CmException("BR_NOT_FOUND", new object[] { targetId });
                    // A branch resolves to the changeset recorded on its branch info.
                    csId = br.Changeset;
                    break;
                case Codice.CM.Common.Workspaces.UvcsConnectionTargetType.Changeset:
                    var cs = itemHandler.GetChangesetInfo(repId, targetId);
                    if (cs == null) throw new CmException("CS_NOT_FOUND", new object[] { targetId });
                    csId = targetId;
                    break;
                case Codice.CM.Common.Workspaces.UvcsConnectionTargetType.Shelve:
                    // Shelves are looked up by the negated id: targetId 7 queries changeset -7,
                    // and -7 becomes csId.
                    var shelve = itemHandler.GetChangesetInfo(repId, -targetId);
                    if (shelve == null) throw new CmException("SHELVE_DOESNTEXIST", new object[] { targetId });
                    csId = -targetId;
                    break;
                case Codice.CM.Common.Workspaces.UvcsConnectionTargetType.Label:
                    var label = ServiceLocator.GetServiceLocallyOrRemotely<IMarkerHandler>(
                        server, "MarkerHandler", ServiceGarage.Get())
                            .GetMarkerInfo(repId, targetId);
                    if (label == null) throw new CmException("LABEL_DOESNTEXIST", new object[] { targetId });
                    csId = label.Changeset;
                    break;
                default:
                    throw new NotSupportedException($"Unexpected target type: {targetType}");
            }

            // The recursive option loads the whole tree below "/" for the resolved changeset, not
            // just the root level.
            var tree = itemHandler.GetChangesetTree(repId, csId, "/", TreeOptions.Recursive);

            var repositoryHandler = ServiceLocator.GetServiceLocallyOrRemotely<IRepositoryHandler>(
                server, "RepositoryHandler", ServiceGarage.Get());
            var hashingAlgorithm = repositoryHandler.GetRepositoryHashingAlgorithm(repId);

            // csId is narrowed to int, so a shelve yields a negative ChangesetId such as -7.
            return new Content((int)csId, tree, hashingAlgorithm);
        }
    }
}
