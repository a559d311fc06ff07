/*
 * Fixed permission sets for cloud workspaces, each an OR of Permissions flags. Because they are
 * consts, other assemblies embed the values at compile time and see edits only after rebuilding.
 * Every other set here is a subset of WORKSPACE_OWNER_DEFAULT_PERMISSIONS.
 */
namespace Codice.CM.Common.Workspaces
{
    public static class CloudWorkspacePermissions
    {
        /// <summary>
        /// Holds 29 of the 30 named rights: every one except advancedquery. A right added to
        /// Permissions is left out until it is listed here.
        /// </summary>
        public const Permissions WORKSPACE_OWNER_DEFAULT_PERMISSIONS =
            Permissions.chgperm |
            Permissions.view |
            Permissions.rm |
            Permissions.read |
            Permissions.chgowner |
            Permissions.rename |
            Permissions.mkrepository |
            Permissions.change |
            Permissions.add |
            Permissions.mktoplevelbranch |
            Permissions.mktrigger |
            Permissions.rmchangeset |
            Permissions.mkattr |
            Permissions.mklabel |
            Permissions.replicateread |
            Permissions.rmrepository |
            Permissions.replicatewrite |
            Permissions.move |
            Permissions.rmtrigger |
            Permissions.rmattr |
            Permissions.rmlabel |
            Permissions.ci |
            Permissions.applylabel |
            Permissions.mergefrom |
            Permissions.mkchildbranch |
            Permissions.applyattr |
            Permissions.changecomment |
            Permissions.configlocks |
            Permissions.purge;

        /// <summary>
        /// Ten rights: all six removal rights (rm, rmchangeset, rmrepository, rmtrigger, rmattr,
        /// rmlabel) plus rename, applylabel, applyattr and changecomment. It holds no view or read
        /// bit.
        /// </summary>
        public const Permissions OBJECT_OWNER_PERMISSIONS =
            Permissions.rm |
            Permissions.rename |
            Permissions.rmchangeset |
            Permissions.rmrepository |
            Permissions.rmtrigger |
            Permissions.rmattr |
            Permissions.rmlabel |
            Permissions.applylabel |
            Permissions.applyattr |
            Permissions.changecomment;

        /// <summary>
        /// 18 rights: the owner set minus chgperm, chgowner, rename, mkrepository, mktrigger, purge
        /// and every removal right except plain rm.
        /// </summary>
        public const Permissions SHARE_USER_DEFAULT_PERMISSIONS =
            Permissions.view |
            Permissions.rm |
            Permissions.read |
            Permissions.change |
            Permissions.add |
            Permissions.mktoplevelbranch |
            Permissions.mkattr |
            Permissions.mklabel |
            Permissions.replicateread |
            Permissions.replicatewrite |
            Permissions.move |
            Permissions.ci |
            Permissions.applylabel |
            Permissions.mergefrom |
            Permissions.mkchildbranch |
            Permissions.applyattr |
            Permissions.changecomment |
            Permissions.configlocks;

        /// <summary>
        /// Eight rights, among them chgperm, chgowner, mktrigger and purge, and it shares only view
        /// with the share-user set.
        /// </summary>
        public const Permissions CLOUD_ADMINISTRATOR_PERMISSIONS_MASK =
            Permissions.chgperm |
            Permissions.view |
            Permissions.chgowner |
            Permissions.rename |
            Permissions.mktrigger |
            Permissions.rmrepository |
            Permissions.rmtrigger |
            Permissions.purge;
    }
}
