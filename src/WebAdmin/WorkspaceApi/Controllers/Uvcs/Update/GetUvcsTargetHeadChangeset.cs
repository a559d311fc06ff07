/*
 * Resolves a UVCS connection target to the changeset to use as head. A branch gives its head
 * changeset, and a changeset target gives the head of the branch that contains it, not the
 * changeset itself. A label gives its labeled changeset, and a shelve is looked up under its
 * negated id. A missing object throws CmException with an error key and "id@repository@server".
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Workspaces;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Update
{
    public static class GetUvcsTargetHeadChangeset
    {
        public static ChangesetInfo Get(
            string server,
            RepId repId,
            UvcsConnectionTargetType targetType,
            int targetId)
        {
            switch (targetType)
            {
                case UvcsConnectionTargetType.Branch:
                    return GetBranchHeadChangeset(server, repId, targetId);

                // The changeset is fetched only to learn its branch. For example, target 42 on
                // branch 7 resolves to the current head of branch 7.
                case UvcsConnectionTargetType.Changeset:
                    ChangesetInfo parentChangesetInfo = GetChangesetInfo(
                        server,
                        repId,
                        targetId,
                        false);

                    return GetBranchHeadChangeset(
                        server,
                        repId,
                        parentChangesetInfo.BranchId);

                case UvcsConnectionTargetType.Label:
                    MarkerInfo markerInfo = GetTargetHandler
                        .GetMarkerHandler(server)
                        .GetMarkerInfo(repId, targetId);

                    // A label that cannot be found throws instead of returning null.
                    if (markerInfo != null)
                        return GetChangesetInfo(server, repId, markerInfo.Changeset, false);

                    throw new CmException(
                        "LABEL_DOESNTEXIST", $"{targetId}@{GetUvcsRepositoryName.Get(server, repId)}@{server}");

                case UvcsConnectionTargetType.Shelve:
                    // Shelves are addressed by negative ids: target 5 is looked up as -5, and the
                    // error message negates it back to 5.
                    return GetChangesetInfo(server, repId, -targetId, true);

                default:
                    throw new NotSupportedException(
                        $"Unexpected target type: {targetType}");
            }
        }

        /// <summary>
        /// Returns the changeset recorded as the branch head and throws BR_NOT_FOUND when the
        /// branch is unknown.
        /// </summary>
        static ChangesetInfo GetBranchHeadChangeset(
            string server,
            RepId repId,
            long brId)
        {
            BranchInfo brInfo = GetTargetHandler
                .GetBranchHandler(server)
                .GetBranchInfo(repId, brId);

            if (brInfo != null)
                return GetChangesetInfo(server, repId, brInfo.Changeset, false);

            throw new CmException(
                "BR_NOT_FOUND",
                $"{brId}@{GetUvcsRepositoryName.Get(server, repId)}@{server}");
        }

        /// <summary>
        /// The shelve flag changes only the error key and the sign shown in the message, never the
        /// lookup itself.
        /// </summary>
        static ChangesetInfo GetChangesetInfo(
            string server,
            RepId repId,
            long changesetId,
            bool bIsShelve)
        {
            ChangesetInfo csetInfo = GetTargetHandler
                .GetItemHandler(server)
                .GetChangesetInfo(repId, changesetId);

            if (csetInfo != null)
                return csetInfo;

            if (bIsShelve)
            {
                throw new CmException(
                    "SHELVE_DOESNTEXIST",
                    $"{-changesetId}@{GetUvcsRepositoryName.Get(server, repId)}@{server}");
            }

            throw new CmException(
                "CHANGESET_DOESNTEXIST",
                $"{changesetId}@{GetUvcsRepositoryName.Get(server, repId)}@{server}");
        }
    }
}
