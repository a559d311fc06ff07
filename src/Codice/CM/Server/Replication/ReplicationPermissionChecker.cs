/*
 * Checks replication and hydration rights for a user, either on a repository or on a branch, and
 * raises a security ACL error when the check fails. The public entry points choose the permission
 * (replicatewrite or replicateread) and work out the numeric branch id. They then delegate to
 * CheckRepositoryPermission or CheckBranchPermission, which ask the organization's permission
 * checker obtained from SecurityFactory.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using SecurityManager;

namespace Codice.CM.Server.Replication
{
    internal static class ReplicationPermissionChecker
    {
        internal static void CheckReplicateWritePermission(
            uint orgId, RepId repId, SEID user, string clientMachine)
        {
            CheckRepositoryPermission(
                orgId,
                repId,
                Common.Permissions.replicatewrite,
                user,
                clientMachine);
        }

        /// <summary>
        /// Unlike the overload above, this one checks the permission on a single branch rather than
        /// on the whole repository.
        /// </summary>
        internal static void CheckReplicateWritePermission(
            uint orgId,
            RepId repId,
            long brId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckBranchPermission(
                orgId,
                repId,
                brId,
                Common.Permissions.replicatewrite,
                trId,
                user,
                clientMachine);
        }

        internal static void CheckReplicateReadPermission(
            uint orgId,
            RepId repId,
            System.Guid branch,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            // The branch arrives as a GUID and is turned into its numeric id through the data
            // query layer before the branch check.
            long idBr = DataQueryFactory.Get().GetObjectIdFromGuid(
                orgId,
                repId,
                branch,
                ObjectType.Branch);

            CheckBranchPermission(
                orgId,
                repId,
                idBr,
                Common.Permissions.replicateread,
                trId,
                user,
                clientMachine);
        }

        internal static void CheckRepositoryPermission(
            uint orgId,
            RepId repId,
            Common.Permissions permission,
            SEID user,
            string clientMachine
        )
        {
            if (!SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                orgId,
                repId,
                permission,
                user,
                clientMachine))
            {
                // The exception names the repository and the permission that was refused.
                throw SecurityHandler.NewSecurityAclException(
                    new SOTRepository(repId), permission.ToString());
            }
        }

        internal static void CheckHydratePermission(
            uint orgId,
            RepId repId,
            Common.BranchInfo brInfo,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            // An id of -1 with a positive changeset number means the branch is known only through
            // a changeset. For example, with Id -1 and Changeset 57, the code loads changeset 57
            // and checks replicatewrite on that changeset's branch. An id of -1 with a changeset
            // of 0 or less falls through to check branch id -1 directly.
            if (brInfo.Id == -1
                && brInfo.Changeset > 0)
            {
                Common.ChangesetInfo csetInfo =
                    DataQueryFactory.Get().FindChangesetByNumber(
                        orgId, repId, brInfo.Changeset, trId);

                // A missing changeset fails here, before any permission is checked.
                if (csetInfo == null)
                    throw new Common.CmException(
                        "CHANGESET_DOESNTEXIST", brInfo.Changeset);

                CheckBranchPermission(
                    orgId,
                    repId,
                    csetInfo.BranchId,
                    Common.Permissions.replicatewrite,
                    trId,
                    user,
                    clientMachine);

                // Returns early so the fallback check on brInfo.Id, which is -1 in this case, does
                // not run.
                return;
            }

            CheckBranchPermission(
                orgId,
                repId,
                brInfo.Id,
                Common.Permissions.replicatewrite,
                trId,
                user,
                clientMachine);
        }

        static void CheckBranchPermission(
            uint orgId,
            RepId repId,
            long id,
            Common.Permissions permission,
            System.Guid trId,
            SEID user,
            string clientMachine
        )
        {
            // The check is made against the branch object type; on success the method returns at
            // once.
            if (SecurityFactory.GetCheckPermission(orgId).CheckRepObjectPermission(
                orgId,
                repId,
                id,
                permission,
                Common.ObjectType.Branch,
                trId,
                user,
                clientMachine))
                return;

            // On failure, the repository, branch id and permission name are handed to
            // SecurityHandler to report the refusal.
            SecurityHandler.ThrowSecurityAclException(
                repId, id, permission.ToString());
        }
    }
}
