/*
 * Decides whether a server call may write, checking in a fixed order: the server-wide read-only
 * mode, then the organization's read-only mode, then any backup in progress. The two Abort methods
 * throw for the first check that fails. IsWriteOperationAllowed answers the same question without
 * throwing and without waiting. Partial modes let a write through when TransactionManager reports
 * an explicit transaction running for the same organization, repository and transaction id; fully
 * enabled modes block the write regardless.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server.ReadOnly;
using PlasticPipe.Server;

namespace Codice.CM.Server
{
    static class CheckReadonlyModes
    {
        /// <summary>
        /// Runs the organization check with RepId.Invalid and Constants.NO_TRANSACTION. The backup
        /// check looks for a backup anywhere in the organization, does not wait for it, and names
        /// the repository it reports in the error.
        /// </summary>
        internal static void AbortSeidActivationStateChangeIfNeeded(
            uint orgId, Func<RepId, string> getRepositoryName)
        {
            if (ServerReadOnlyMode.IsReadonlyModeEnabled())
                throw BuildServerReadonlyModeEnabledError();

            if (MustBeAbortedBecauseOfOrganizationReadonlyMode(orgId, RepId.Invalid, Constants.NO_TRANSACTION, out ReadonlyReason reason))
                throw BuildOrganizationReadonlyModeEnabledError(
                    Organizations.GetOrganizationNameFromId(Organizations.GetIfConfigured(), orgId),
                    reason);

            if (BackupMode.TryGetBackupInProgressForOrganization(
                orgId, out RepId repId))
                throw BuildBackupInProgressErrorFromDbName(
                    Organizations.GetOrganizationNameFromId(Organizations.GetIfConfigured(), orgId),
                    getRepositoryName(repId));
        }

        internal static void AbortWriteOperationIfNeeded(
            uint orgId, RepId repId, Guid trId, PlasticMethodCall methodCall, Func<RepId, string> getRepositoryName)
        {
            if (ServerReadOnlyMode.IsReadonlyModeEnabled())
                throw BuildServerReadonlyModeEnabledError();

            if (MustBeAbortedBecauseOfOrganizationReadonlyMode(orgId, repId, trId, out ReadonlyReason reason))
                throw BuildOrganizationReadonlyModeEnabledError(
                    Organizations.GetOrganizationNameFromId(Organizations.GetIfConfigured(), orgId),
                    reason);

            // Unlike the earlier checks, this one can block the calling thread for up to the
            // configured backup-finish timeout before it decides.
            if (MustBeAbortedBecauseOfBackupInProgress(orgId, repId, trId, methodCall))
                throw BuildBackupInProgressErrorFromDbName(
                    Organizations.GetOrganizationNameFromId(Organizations.GetIfConfigured(), orgId),
                    getRepositoryName(repId));
        }

        internal static bool IsWriteOperationAllowed(
            uint orgId, RepId repId, Guid trId)
        {
            if (ServerReadOnlyMode.IsReadonlyModeEnabled())
                return false;

            if (MustBeAbortedBecauseOfOrganizationReadonlyMode(orgId, repId, trId, out ReadonlyReason reason))
                return false;

            // These steps follow MustBeAbortedBecauseOfBackupInProgress, except that a partial
            // backup with no explicit running transaction returns false at once here instead of
            // waiting for the backup to end.
            if (!BackupMode.IsBackupModeEnabled(orgId, repId))
                return true;

            if (BackupMode.IsBackupModeFullyEnabled(orgId, repId))
                return false;

            return TransactionManager.Get().IsTransactionExplicitAndRunning(orgId, repId, trId);
        }

        static bool MustBeAbortedBecauseOfOrganizationReadonlyMode(
            uint orgId, RepId repId, Guid trId, out ReadonlyReason reason)
        {
            OrganizationReadOnlyMode orgReadonlyMode = OrganizationReadOnlyMode.GetIfConfigured();
            if (orgReadonlyMode == null)
            {
                reason = ReadonlyReason.None;
                return false;
            }

            // When the mode is off, reason holds what this call set. When the mode is partly on,
            // that reason is kept and the outcome depends only on the running transaction.
            if (!orgReadonlyMode.IsReadonlyModeEnabled(orgId, out reason))
                return false;

            // A fully enabled mode replaces the reason with the one reported for the full mode and
            // aborts even inside an explicit transaction.
            if (orgReadonlyMode.IsReadonlyModeFullyEnabled(orgId, out ReadonlyReason fullReason))
            {
                reason = fullReason;
                return true;
            }

            return !TransactionManager.Get().IsTransactionExplicitAndRunning(orgId, repId, trId);
        }

        static bool MustBeAbortedBecauseOfBackupInProgress(uint orgId, RepId repId, Guid trId, PlasticMethodCall methodCall)
        {
            if (!BackupMode.IsBackupModeEnabled(orgId, repId))
                return false;

            if (!BackupMode.IsBackupModeFullyEnabled(orgId, repId) &&
                TransactionManager.Get().IsTransactionExplicitAndRunning(orgId, repId, trId))
                return false;

            // The previous status is captured so that the finally block can restore it even if
            // waiting throws; while the wait lasts, the call shows WaitBackup.
            PlasticMethodCall.Status prevStatus = methodCall == null
                ? PlasticMethodCall.Status.None
                : methodCall.GetStatus();

            try
            {
                if (methodCall != null)
                    methodCall.SetStatus(PlasticMethodCall.Status.WaitBackup);

                // Aborts only when the wait does not succeed, so a backup that ends within the
                // timeout lets the write continue.
                return !BackupMode.TryWaitForBackupToFinish(
                    orgId, repId, ServerConf.Get().GetBackupFinishTimeoutForWriteOperationsMillis());
            }
            finally
            {
                if (methodCall != null)
                    methodCall.SetStatus(prevStatus);
            }
        }

        static Exception BuildServerReadonlyModeEnabledError()
        {
            return new Exception(
                @"The server is in read-only mode. Only read operations are allowed.");
        }

        static CmException BuildOrganizationReadonlyModeEnabledError(
            string organization, ReadonlyReason reason)
        {
            // Without an organization name the generic server key is used, whatever the reason is.
            if (string.IsNullOrEmpty(organization))
                return new CmException(
                    "SERVER_READONLY_ENABLED");

            // Only a UGO quota reason gets the dedicated key, which also carries the configured
            // limit-info URL.
            if (reason != ReadonlyReason.UgoQuotaExceeded)
                return new CmException(
                    "ORGANIZATION_READONLY_ENABLED",
                    organization);

            return new CmException(
                "ORGANIZATION_READONLY_ENABLED_UGO_LIMIT_EXCEEDED",
                organization,
                ServerConf.Get().GetUgoLimitInfoUrl());
        }

        static CmException BuildBackupInProgressErrorFromDbName(
            string organization, string database)
        {
            // Example: database "main" in organization "org1" is reported as "main@org1"; with an
            // empty organization it is reported as just "main".
            if (!string.IsNullOrEmpty(organization))
                database += "@" + organization;

            return new CmException(
                "BACKUP_IN_PROGRESS",
                database);
        }
    }
}
