/*
 * Sets the mkrepository permission for every organization whose ACLs are still in their default
 * state, and treats the two organization types differently. Update walks all organizations, skips
 * missing or deleting ones, and sends cloud organizations to UpdateCloudOrganizationPermissions
 * and all others to UpdateUnityOrganizationPermissions. Cloud organizations have their
 * repository-server ACL checked by TryUpdateCloudOrganizationAcl. Other organizations have each
 * project repository's ACL checked by TryUpdateProjectAcl. Each accepted ACL is cloned, edited,
 * extended with an owner entry by AddOwnerAclEntry, then stored and cleared from cached ACL data
 * unless --tryrun was given.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;
using Codice.LogWrapper;

namespace Codice.CM.Server.Shell
{
    /// <summary>
    /// During an update, we want to set CreateProjects
    /// (mkrepository permission) to those organizations/projects that are unchanged
    /// from the out-of-the-box state.
    /// </summary>
    internal static class UpdateDefaultPermissionsToSetMkrepository
    {
        internal static void Update(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            // Exceptions that escape here end the command with result 1; per-organization failures
            // are caught and logged by the two update methods.
            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                Organizations serverInstance = Organizations.GetIfConfigured();
                if (serverInstance == null)
                {
                    channelPrinter.Print("Organizations are not supported by this server");
                    channelPrinter.WriteCommandResult(1);
                    return;
                }

                // "--tryrun" in ExtraInfo, matched without regard to case, turns the command into
                // a dry run that only counts organizations that would change.
                bool applyUpdate = !line.ExtraInfo.Contains("--tryrun", StringComparison.OrdinalIgnoreCase);

                List<uint> orgIds = serverInstance.GetAllOrganizationIds();
                int processedCount = 0;
                int updatedUnityOrgs = 0;
                int updatedCloudOrgs = 0;
                // Because the timestamp starts at 0, the first comparison is made against the raw
                // TickCount, not against the start of the run.
                int nextUpdateTimestamp = 0;

                IGetOrganizationType orgType = serverInstance;
                IGetOrganizationStatus orgStatus = serverInstance;

                foreach (uint orgId in serverInstance.GetAllOrganizationIds())
                {
                    processedCount++;

                    // Progress is reported at most once per 15000 ms, with running totals for both
                    // organization types.
                    if (Environment.TickCount - nextUpdateTimestamp > 15000)
                    {
                        nextUpdateTimestamp = Environment.TickCount;
                        channelPrinter.Print(string.Format(
                            "Processing {0}/{1} organizations (updated {2} cloud & {3} unity organizations)...",
                            processedCount, orgIds.Count, updatedCloudOrgs, updatedUnityOrgs));
                    }

                    // An organization whose type can no longer be read is reported on the channel
                    // and skipped; it still counts toward processedCount.
                    if (!orgType.TryGetOrganizationType(orgId, out Organizations.Type currentOrgType))
                    {
                        channelPrinter.Print(string.Format(
                            "Organization {0} no longer exist", orgId));
                        continue;
                    }

                    if (orgStatus.GetStatusById(orgId) == "deleting")
                    {
                        continue;
                    }

                    // Only cloud organizations go through the repository-server ACL path; every
                    // other type reaching this point is handled per project below.
                    if (currentOrgType == Organizations.Type.cloud)
                    {
                        if (UpdateCloudOrganizationPermissions(orgId, applyUpdate))
                        {
                            updatedCloudOrgs++;
                        }

                        continue;
                    }

                    // A non-cloud organization counts as updated once, however many of its
                    // projects changed.
                    if (UpdateUnityOrganizationPermissions(orgId, applyUpdate))
                    {
                        updatedUnityOrgs++;
                    }
                }

                // The totals are printed once more after the loop, so a run shorter than the
                // progress interval still ends with a summary.
                channelPrinter.Print(string.Format(
                    "Processing {0}/{1} organizations (updated {2} cloud & {3} unity organizations)...",
                    processedCount, orgIds.Count, updatedCloudOrgs, updatedUnityOrgs));

                channelPrinter.Print(string.Format(
                    "OK. Updated {0} cloud & {1} unity organizations",
                    updatedCloudOrgs, updatedUnityOrgs));

                channelPrinter.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                channelPrinter.Print("Error: " + ex.Message);
                channelPrinter.WriteCommandResult(1);
            }
        }

        /// <summary>
        /// Returns true when the organization's repository-server ACL qualifies, and stores it
        /// unless this is a dry run. Any exception is logged and turns into false, so Update moves
        /// on to the next organization.
        /// </summary>
        static bool UpdateCloudOrganizationPermissions(uint orgId, bool bApplyUpdate)
        {
            try
            {
                IAclQuery aclQuery = DataQueryFactory.GetAclQuery();
                // The clone lets TryUpdateCloudOrganizationAcl edit entries freely. It may already
                // have changed some entries before rejecting the ACL, and the queried ACL object
                // is left untouched.
                Acl orgAcl = (Acl)aclQuery.GetRepositoryServerAcl(orgId).Clone();

                if (!TryUpdateCloudOrganizationAcl(orgId, orgAcl))
                {
                    return false;
                }

                if (!bApplyUpdate)
                {
                    return true;
                }

                IAclStore aclStore = DataStoreFactory.GetAclStore();
                aclStore.UpdateAcl(orgId, orgAcl, Constants.IMPLICIT_TRANSACTION);
                // The ACL data held for the organization's repository server is cleared after the
                // stored ACL changes.
                SecurityManager.AclStore.Clear(
                    orgId, new SOTRepositoryServer());
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot update cloud organization {0}. Error: {1}{2}{3}",
                    orgId, ex.Message, Environment.NewLine, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Adds mkrepository to every entry for the cloud Developers group and appends an owner
        /// entry. It rejects the whole ACL if an owner entry is found or any Developers entry
        /// differs from the default rights. Entries for other SEIDs are ignored. An ACL with no
        /// Developers entry at all still gets the owner entry and returns true.
        /// </summary>
        static bool TryUpdateCloudOrganizationAcl(uint orgId, Acl orgAcl)
        {
            if (orgAcl.Entries == null)
            {
                mLog.Info(string.Format("No permissions for organization {0}. Skipping.",
                    orgId));
                return false;
            }

            foreach (Common.AclEntry aclEntry in orgAcl.Entries)
            {
                if (aclEntry.Seid.Equals(SEIDConsts.OWNER_SEID))
                {
                    mLog.Info(string.Format(
                        "Owner permissions already exists in the organization {0}. Skipping.",
                        orgId));
                    return false;
                }

                if (!aclEntry.Seid.Equals(DefaultGroups.Cloud.Seids.Developers))
                {
                    continue;
                }

                // Default means Granted is exactly these 21 flags and Denied, OverrideGranted and
                // OverrideDenied are all zero.
                if (aclEntry.Perm.Granted !=
                        (Permissions.view |
                        Permissions.rm |
                        Permissions.read |
                        Permissions.rename |
                        Permissions.change |
                        Permissions.add |
                        Permissions.mktoplevelbranch |
                        Permissions.mkattr |
                        Permissions.mklabel |
                        Permissions.replicateread |
                        Permissions.replicatewrite |
                        Permissions.move |
                        Permissions.rmattr |
                        Permissions.rmlabel |
                        Permissions.ci |
                        Permissions.applylabel |
                        Permissions.mergefrom |
                        Permissions.mkchildbranch |
                        Permissions.applyattr |
                        Permissions.changecomment |
                        Permissions.configlocks) ||
                    aclEntry.Perm.Denied != 0 ||
                    aclEntry.Perm.OverrideGranted != 0 ||
                    aclEntry.Perm.OverrideDenied != 0)
                {
                    mLog.Info(string.Format(
                        "Not default permissions for organization {0}. Skipping.",
                        orgId));
                    return false;
                }

                // The edit happens before the remaining entries are checked, so a later owner
                // entry or non-default Developers entry can still reject an ACL that was already
                // partly changed.
                aclEntry.Perm.Granted |= Permissions.mkrepository;
            }

            orgAcl.Entries = AddOwnerAclEntry(orgAcl.Entries);
            return true;
        }

        /// <summary>
        /// Checks every project repository of the organization on its own and stores each one that
        /// qualifies. It returns true if at least one project qualified, even in a dry run. An
        /// exception stops the remaining projects of this organization; projects already stored
        /// stay changed, and the result is false.
        /// </summary>
        static bool UpdateUnityOrganizationPermissions(uint orgId, bool bApplyUpdate)
        {
            try
            {
                List<RepId> repIds = Datalayer.Fs().GetAllRepositoryIds(orgId, RepositoryType.Project);
                bool bUpdatedOrganizationPermissions = false;

                foreach (RepId repId in repIds)
                {
                    Acl projectAcl = DataQueryFactory.GetAclQuery().GetRepositoryAcl(
                        orgId, repId);

                    // Projects without an ACL are skipped without logging.
                    if (projectAcl == null)
                    {
                        continue;
                    }

                    projectAcl = (Acl)projectAcl.Clone();
                    // Working on a clone keeps the queried ACL unchanged when TryUpdateProjectAcl
                    // rejects it.
                    if (!TryUpdateProjectAcl(orgId, repId, projectAcl))
                    {
                        continue;
                    }

                    bUpdatedOrganizationPermissions = true;

                    if (!bApplyUpdate)
                    {
                        continue;
                    }

                    DataStoreFactory.GetAclStore().UpdateAcl(
                        orgId, projectAcl, Constants.IMPLICIT_TRANSACTION);

                    // The data held for this project in SecurityManager.AclStore is cleared after
                    // its stored ACL changes.
                    SecurityManager.AclStore.Clear(
                        orgId, new SOTRepository(repId));
                }

                return bUpdatedOrganizationPermissions;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot update unity organization {0}. Error: {1}{2}{3}",
                    orgId, ex.Message, Environment.NewLine, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Updates each entry in a project ACL that matches the default project rights and appends
        /// an owner entry. It returns true only if at least one entry matched. Non-matching entries
        /// are skipped rather than rejecting the ACL, but any owner entry rejects it.
        /// </summary>
        static bool TryUpdateProjectAcl(
            uint orgId, RepId repId, Acl projectAcl)
        {
            if (projectAcl.Entries == null)
            {
                mLog.Info(string.Format("No permissions for project {0}@{1}. Skipping.",
                    repId, orgId));
                return false;
            }

            bool bHasDefaultPermissions = false;

            foreach (Common.AclEntry aclEntry in projectAcl.Entries)
            {
                if (aclEntry.Seid.Equals(SEIDConsts.OWNER_SEID))
                {
                    mLog.Info(string.Format(
                        "Owner permissions already exists in the organization {0}. Skipping.",
                        orgId));
                    return false;
                }

                // An entry counts as default only if Granted is exactly the 21 listed flags,
                // Denied is exactly the 9 listed flags, and both override masks are zero.
                if (aclEntry.Perm.Granted !=
                        (Permissions.view |
                        Permissions.rm |
                        Permissions.read |
                        Permissions.rename |
                        Permissions.change |
                        Permissions.add |
                        Permissions.mktoplevelbranch |
                        Permissions.mkattr |
                        Permissions.mklabel |
                        Permissions.replicateread |
                        Permissions.replicatewrite |
                        Permissions.move |
                        Permissions.rmattr |
                        Permissions.rmlabel |
                        Permissions.ci |
                        Permissions.applylabel |
                        Permissions.mergefrom |
                        Permissions.mkchildbranch |
                        Permissions.applyattr |
                        Permissions.changecomment |
                        Permissions.configlocks) ||
                    aclEntry.Perm.Denied !=
                        (Permissions.chgperm |
                        Permissions.chgowner |
                        Permissions.mkrepository |
                        Permissions.mktrigger |
                        Permissions.rmchangeset |
                        Permissions.rmrepository |
                        Permissions.rmtrigger |
                        Permissions.advancedquery |
                        Permissions.purge) ||
                    aclEntry.Perm.OverrideGranted != 0 ||
                    aclEntry.Perm.OverrideDenied != 0)
                {
                    continue;
                }

                // For example, a default entry ends with Granted holding the 21 flags plus
                // mkrepository, and Denied reduced from 9 flags to 7: chgperm, chgowner,
                // mktrigger, rmchangeset, rmtrigger, advancedquery and purge.
                aclEntry.Perm.Granted |= Permissions.mkrepository;
                aclEntry.Perm.Denied &= ~(Permissions.mkrepository | Permissions.rmrepository);
                // There is no break, so every matching entry in the ACL is updated, not just the
                // first.
                bHasDefaultPermissions = true;
            }

            if (!bHasDefaultPermissions)
            {
                mLog.Info(
                    string.Format("Not default permissions for project {0}@{1}. Skipping.",
                        repId, orgId));
                return false;
            }

            projectAcl.Entries = AddOwnerAclEntry(projectAcl.Entries);
            return true;
        }

        /// <summary>
        /// Builds an array one element longer, with the existing entries copied in order and an
        /// owner entry at the end that grants only rmrepository; for example, 2 entries become 3,
        /// with the owner at index 2.
        /// </summary>
        static AclEntry[] AddOwnerAclEntry(AclEntry[] entries)
        {
            Common.AclEntry[] newEntries = new Common.AclEntry[entries.Length + 1];
            entries.CopyTo(newEntries, 0);

            newEntries[entries.Length] = new Codice.CM.Common.AclEntry()
            {
                Seid = SEIDConsts.OWNER_SEID,
                Perm = new Permission()
                {
                    Granted = Permissions.rmrepository,
                    Denied = Permissions.NO_PERMISSIONS,
                    OverrideGranted = Permissions.NO_PERMISSIONS,
                    OverrideDenied = Permissions.NO_PERMISSIONS
                }
            };

            return newEntries;
        }

        static readonly ILog mLog = LogManager.GetLogger("UpdateDefaultPermissionsToSetMkrepository");
    }
}
