/*
 * Builds Datadog tracing scopes for the backup scheduler's daily schedule, schedule writing,
 * per-repository backups and workload queueing. Each scope is started active through
 * Tracer.Instance, so later spans on the same flow nest under it until the caller disposes it.
 * FillTelemetryContext labels an existing span with the organization, byte total and target. A
 * static flag set by DisableForTesting turns only the write-schedule scope into a no-op.
 */
using System;
using Codice.CM.Server.ReadOnly;
using DatalayerFs.Backup.Scheduler.Storage;
using Datadog.Trace;

namespace DatalayerFs.Backup.Scheduler
{
    public static class BackupApm
    {
        public static void DisableForTesting()
        {
            mIsDisabledForTesting = true;
        }

        public static void EnableForTesting()
        {
            mIsDisabledForTesting = false;
        }

        internal static Scope StartDailyScheduleScope()
        {
            DateTime now = DateTime.UtcNow;

            Scope scope = Tracer.Instance.StartActive(
                "backup.createdailyschedule",
                serviceName: "backup.schedule");

            // Appending now.Date puts midnight of the UTC day in the resource name, so every run
            // on one day groups under one resource while the dateTime tag keeps the exact time.
            scope.Span.ResourceName = "backup.createdailyschedule: " + now.Date;
            scope.Span.SetTag("dateTime", now.ToString());

            return scope;
        }

        internal static IDisposable StartWriteScheduleScope()
        {
            // An inert IDisposable keeps callers' using blocks working with no tracer involved;
            // this is the only method that reads the flag.
            if (mIsDisabledForTesting)
                return new EmptyScope();

            DateTime now = DateTime.UtcNow;

            Scope scope = Tracer.Instance.StartActive(
                "backup.writedailyschedule",
                serviceName: "backup");

            scope.Span.ResourceName = "backup.writedailyschedule: " + now.Date;
            return scope;
        }

        internal static Scope StartRepositoryBackupScope()
        {
            Scope scope = Tracer.Instance.StartActive(
                "backup.repository",
                serviceName: "backup");

            return scope;
        }

        internal static Scope StartWorkloadScope(int count, int degreeOfParalelism)
        {
            Scope scope = Tracer.Instance.StartActive(
                "backup.queueworkload",
                serviceName: "backup");

            scope.Span.ResourceName = string.Format(
                "backup.queueworkload: {0} repos", count);

            scope.Span.SetTag("repositoryCount", count.ToString());
            scope.Span.SetTag("degreeOfParalelism", degreeOfParalelism.ToString());
            scope.Span.SetTag("processorCount", Environment.ProcessorCount.ToString());
            return scope;
        }

        internal static void FillTelemetryContext(
            Span span,
            BackupTarget backupTarget,
            DirectoryBackup.Progress progress)
        {
            span.Type = "custom";
            span.SetTag("orgId", backupTarget.OrgId.ToString());
            span.SetTag("totalSize", progress.TotalBytes.ToString());

            // Example: OrgId 5 with the all-repositories id gives "org_5/repositories" and no
            // repId tag, while RepId 12 gives "org_5/rep_12" plus a repId tag.
            if (BackupTargetIds.IsRepositoriesId(backupTarget.RepId))
            {
                span.ResourceName = string.Format("org_{0}/repositories", backupTarget.OrgId);
                return;
            }

            span.ResourceName = string.Format(
                "org_{0}/rep_{1}",
                backupTarget.OrgId,
                backupTarget.RepId);

            span.SetTag("repId", backupTarget.RepId.ToString());
        }

        static bool mIsDisabledForTesting;

        class EmptyScope : IDisposable
        {
            void IDisposable.Dispose()
            {
            }
        }
    }
}
