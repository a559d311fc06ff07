/*
 * Grants the mkrepository permission on the project named 'Cloud Repositories' in each
 * organization for which Organizations.IsUnity is true, but only when that project's developers
 * read/write entry still holds its exact default rights. Update walks every organization, skips
 * those in "deleting" status, and calls UpdateCloudRepositoriesPermissions for each. That method
 * loads and clones the project ACL and asks TryUpdateProjectAcl to check and edit it.
 * TryUpdateProjectAcl adds the permission and appends an owner entry through AddOwnerAclEntry. The
 * edited ACL is stored and cached ACL data cleared only when the command was not run with
 * --tryrun.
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
    internal static class UpdateCloudRepositoriesToSetMkrepository
    {
        internal static void Update(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            // Starting from the current tick, the first progress line appears only after more than
            // 10 seconds of processing, not on the first organization.
            int nextUpdateTimestamp = Environment.TickCount;

            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(line.Id, line.Command, channel);
            // Exceptions that escape here end the whole command with result 1; failures for a
            // single organization are caught inside UpdateCloudRepositoriesPermissions and do not
            // stop the loop.
            try
            {
                Organizations serverInstance = Organizations.GetIfConfigured();
                if (serverInstance == null)
                {
                    channelPrinter.Print("Organizations are not supported by this server");
                    channelPrinter.WriteCommandResult(1);
                    return;
                }

                // "--tryrun" anywhere in ExtraInfo, in any letter case, makes this a dry run:
                // every check and count still happens, but no ACL is written.
                bool applyUpdate = !line.ExtraInfo.Contains("--tryrun", StringComparison.OrdinalIgnoreCase);

                List<uint> orgIds = serverInstance.GetAllOrganizationIds();
                int processedCount = 0;
                int updatedProjectsCount = 0;
                IGetOrganizationStatus orgStatus = serverInstance;

                foreach (uint orgId in orgIds)
                {
                    processedCount++;

                    // Progress is printed at most once per 10000 ms; for example, with the last
                    // print at tick 50000, the next comes on the first organization processed
                    // after tick 60000.
                    if (Environment.TickCount - nextUpdateTimestamp > 10000)
                    {
                        nextUpdateTimestamp = Environment.TickCount;
                        channelPrinter.Print(string.Format(
                            "Processing {0}/{1} organizations (updated {2} 'Cloud Repositories' projects)",
                            processedCount,
                            orgIds.Count,
                            updatedProjectsCount));
                    }

                    if (!Organizations.IsUnity(orgId))
                    {
                        continue;
                    }

                    // Organizations being deleted are left alone, but they still count toward
                    // processedCount.
                    if (orgStatus.GetStatusById(orgId) == "deleting")
                    {
                        continue;
                    }

                    // In a dry run this counts projects that would be changed, because the update
                    // method returns true before storing.
                    if (UpdateCloudRepositoriesPermissions(orgId, applyUpdate))
                    {
                        updatedProjectsCount++;
                    }
                }

                // This line is printed again after the loop so the final totals appear even when
                // the loop finished before any progress line was due.
                channelPrinter.Print(string.Format(
                    "Processing {0}/{1} organizations (updated {2} 'Cloud Repositories' projects)",
                    processedCount,
                    orgIds.Count,
                    updatedProjectsCount));

                channelPrinter.Print(string.Format(
                    "OK. Updated {0} 'Cloud Repositories' projects",
                    updatedProjectsCount));

                channelPrinter.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                channelPrinter.Print("Error: " + ex.Message);
                channelPrinter.WriteCommandResult(1);
            }
        }

        /// <summary>
        /// Returns true when the 'Cloud Repositories' project of orgId qualifies for the change,
        /// and also stores it when bApplyUpdate is set. Returns false when the project or its ACL
        /// is missing, the ACL is not in its default shape, or any exception occurs.
        /// </summary>
        static bool UpdateCloudRepositoriesPermissions(uint orgId, bool bApplyUpdate)
        {
            try
            {
                // The project is found only by its exact name within the organization;
                // organizations without it are skipped by returning false.
                RepositoryInfo repInfo = Datalayer.Fs().GetRepositoryQuery().GetRepositoryInfoByName(
                    orgId, "Cloud Repositories");

                if (repInfo == null)
                {
                    return false;
                }

                Acl projectAcl = DataQueryFactory.GetAclQuery().GetRepositoryAcl(orgId, repInfo.Id);

                if (projectAcl == null)
                {
                    return false;
                }

                // TryUpdateProjectAcl edits entries in place, so it works on a copy; the object
                // returned by the query stays unchanged even when the check rejects the ACL.
                projectAcl = (Acl)projectAcl.Clone();

                if (!TryUpdateProjectAcl(orgId, repInfo.Id, repInfo.GUID, projectAcl))
                {
                    return false;
                }

                // Dry run: the ACL qualified and was edited in memory only.
                if (!bApplyUpdate)
                {
                    return true;
                }

                DataStoreFactory.GetAclStore().UpdateAcl(
                    orgId, projectAcl, Constants.IMPLICIT_TRANSACTION);

                // After the stored ACL changes, the entries held for this repository in
                // SecurityManager.AclStore are cleared.
                SecurityManager.AclStore.Clear(orgId, new SOTRepository(repInfo.Id));
                return true;
            }
            catch (Exception ex)
            {
                // The error is logged with its stack trace and the organization is reported as not
                // updated, so the caller moves on to the next one.
                mLog.ErrorFormat(
                    "Cannot update 'Cloud Repositories'@{0}. Error: {1}{2}{3}",
                    orgId, ex.Message, Environment.NewLine, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Decides whether projectAcl is still the default and, if so, edits it in place. It adds
        /// mkrepository to the developers read/write entry and appends an owner entry. It returns
        /// true only when both edits were made.
        /// </summary>
        static bool TryUpdateProjectAcl(
            uint orgId,
            RepId repId,
            Guid repGuid,
            Acl projectAcl)
        {
            if (projectAcl.Entries == null)
            {
                mLog.Info(string.Format("No permissions for 'Cloud Repositories'@{0}. Skipping.",
                    orgId));
                return false;
            }

            // The developers entry is recognised by its SEID data, which is the repository GUID
            // followed by "-rw"; the comparison below ignores letter case.
            string developersRwSeid = string.Format("{0}-rw", repGuid);

            bool bHasDefaultPermissions = false;

            // The loop ends at the first owner entry (reject) or at the first developers
            // read/write entry (accept or reject); entries for any other SEID are skipped.
            foreach (Common.AclEntry aclEntry in projectAcl.Entries)
            {
                if (aclEntry.Seid.Equals(SEIDConsts.OWNER_SEID))
                {
                    mLog.Info(string.Format(
                        "Owner permissions already exists in 'Cloud Repositories'@{0}. Skipping.",
                        orgId));
                    return false;
                }

                if (!aclEntry.Seid.Data.Equals(developersRwSeid, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The entry counts as default only if Granted equals this exact set of 21 flags
                // and Denied, OverrideGranted and OverrideDenied are all zero; any extra or
                // missing flag fails the match.
                if (aclEntry.Perm.Granted ==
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
                        Permissions.configlocks) &&
                    aclEntry.Perm.Denied == 0 &&
                    aclEntry.Perm.OverrideGranted == 0 &&
                    aclEntry.Perm.OverrideDenied == 0)
                {
                    // The break stops the scan here, so entries after the developers entry are not
                    // examined.
                    aclEntry.Perm.Granted |= Permissions.mkrepository;
                    bHasDefaultPermissions = true;
                    break;
                }

                // A developers entry that already includes mkrepository was set by hand or by an
                // earlier run, so it is left unchanged.
                if ((aclEntry.Perm.Granted & Permissions.mkrepository) == Permissions.mkrepository)
                {
                    mLog.InfoFormat(
                        "MkRepository already granted for 'Cloud Repositories'@{0}. Skipping.", orgId);
                    return false;
                }

                mLog.InfoFormat(
                    "Not default permissions for 'Cloud Repositories'@{0}. Skipping.", orgId);
                return false;
            }

            // Reached when no entry has the developers read/write SEID at all.
            if (!bHasDefaultPermissions)
            {
                mLog.Info(
                    string.Format("Not default permissions for 'Cloud Repositories'@{0}. Skipping.",
                        orgId));
                return false;
            }

            projectAcl.Entries = AddOwnerAclEntry(projectAcl.Entries);
            return true;
        }

        /// <summary>
        /// Returns a new array one slot longer, with the original entries copied in order and the
        /// owner entry last; for example, 3 entries become 4, with the owner entry at index 3. The
        /// owner entry grants only rmrepository and has no denied or override flags.
        /// </summary>
        static AclEntry[] AddOwnerAclEntry(AclEntry[] entries)
        {
            Codice.CM.Common.AclEntry[] newEntries = new Common.AclEntry[entries.Length + 1];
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

        static readonly ILog mLog = LogManager.GetLogger("UpdateCloudRepositoriesToSetMkrepository");
    }
}
