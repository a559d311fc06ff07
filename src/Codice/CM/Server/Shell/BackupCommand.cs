/*
 * Runs an on-demand backup of one repository, or of the reserved "repositories" directory target,
 * and streams progress to the shell channel. Run resolves organization and repository ids and
 * builds storage and a backup path from the parsed Jet configuration. It then starts
 * DirectoryBackup asynchronously and polls it until it reports finished. Errors are only printed,
 * because the finally block writes result code 0 on every path.
 */
using System;
using System.Threading;

using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Data;

using DatalayerFs;
using DatalayerFs.Backup;
using DatalayerFs.Backup.Scheduler.Storage;

namespace Codice.CM.Server.Shell
{
    internal class BackupCommand
    {
        internal static void Run(
            Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                Parameters parameters = ParseParameters(line.ExtraInfo);

                if (parameters == null)
                {
                    printer.Print("Invalid parameters. Usage: backup orgname repname");
                    return;
                }

                DirectoryBackup backup = new DirectoryBackup();
                IGetOrganizationId orgIdGetter = Organizations.Get();

                uint orgId = orgIdGetter.GetOrganizationId(parameters.Organization);

                RepId repId = GetRepId(orgId, parameters.Organization, parameters.Repository);
                // RepId.Invalid is accepted only for the reserved name, for which GetRepId returns
                // it without a lookup. Any other unresolved name stops here.
                if (repId.Equals(RepId.Invalid) && parameters.Repository != BACKUP_REPOSITORIES_DIRECTORY)
                {
                    printer.Print("The repository '{0}' does not exist.", parameters.Repository);
                    return;
                }

                if (parameters.Repository == BACKUP_REPOSITORIES_DIRECTORY)
                {
                    printer.Print("Starting backup for organization {0}, directory '{1}'",
                        orgId, BACKUP_REPOSITORIES_DIRECTORY);
                }
                else
                {
                    printer.Print("Starting backup for organization {0}, repository {1} (ID: {2})",
                        orgId, parameters.Repository, repId.ToString());
                }

                FsConf fsConf = FsConfParser.ParseFile(
                    ServerConf.Get().GetFsConfFilePath(), DefaultJetStorageDirectoryPath.Get());
                StorageFilePaths storageFilePaths = new StorageFilePaths(
                    fsConf.BasePath, fsConf.BlobsPath, fsConf.Prefix, fsConf.Suffix);

                DirectoryBackup.IBackupStorage storage = BuildBackupStorage.Build(fsConf, orgId, repId);
                string backupPath = BackupPath.ForTarget(
                    new BackupTarget { OrgId = orgId, RepId = repId }, storageFilePaths);

                // Starts with the current UTC time and no cancellation. The task is only waited on
                // once polling ends.
                System.Threading.Tasks.Task backupTask = backup.BackupDirectoryAsync(
                    DateTime.UtcNow, backupPath, storage, CancellationToken.None);

                // Prints one progress line every PROGRESS_UPDATE_TIME ms while the backup runs.
                while (!backup.IsFinished())
                {
                    WriteProgress(backup.GetProgress(), printer);
                    Thread.Sleep(PROGRESS_UPDATE_TIME);
                }

                // Wait surfaces any exception from the task, wrapped in an AggregateException, to
                // the catch below.
                backupTask.Wait();

                DirectoryBackup.Progress progress = backup.GetProgress();
                // Errors recorded in the progress rather than thrown are reported here, and they
                // skip the final OK.
                if (progress.Error != null)
                {
                    printer.Print("Error: {0}", progress.Error.Message);
                    return;
                }

                WriteProgress(backup.GetProgress(), printer);
                printer.Print("OK");
            }
            catch (Exception ex)
            {
                printer.Print("Error: {0}", ex.Message);
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }

        /// <summary>
        /// The reserved name maps to RepId.Invalid without querying. Other names are looked up
        /// under the organization id.
        /// </summary>
        static RepId GetRepId(uint orgId, string orgName, string repName)
        {
            if (repName == BACKUP_REPOSITORIES_DIRECTORY)
            {
                return RepId.Invalid;
            }

            return Datalayer.Fs().GetRepositoryQuery().GetRepositoryId(orgId, repName);
        }

        /// <summary>
        /// Printing is skipped while TotalBytes is 0, which guards the percent division; the
        /// ternary guards the estimate. Remaining time is extrapolated linearly: 250 of 1000 bytes
        /// after 10,000 ms gives 25%, an estimated total of 1000*10000/250 = 40,000 ms, and 30 s
        /// remaining.
        /// </summary>
        static void WriteProgress(
            DirectoryBackup.Progress progress, ProcessChannelPrinter printer)
        {
            if (progress.TotalBytes == 0)
                return;

            int percent = (int)(((float)progress.TotalUploadedBytes / (float)progress.TotalBytes) * 100);

            long estimatedMs = progress.TotalUploadedBytes == 0 ?
                0 : (progress.TotalBytes * progress.ElapsedMilliseconds) / progress.TotalUploadedBytes;

            TimeSpan elapsed = TimeSpan.FromMilliseconds(progress.ElapsedMilliseconds);
            TimeSpan remaining = TimeSpan.FromMilliseconds(estimatedMs) - elapsed;
            string FORMAT = "hh\\:mm\\:ss";

            printer.Print("Uploaded {0} of {1} ({2}%). Elapsed: {3}, Remaining: {4}",
                Codice.Client.Common.SizeConverter.ConvertToSizeString(progress.TotalUploadedBytes),
                Codice.Client.Common.SizeConverter.ConvertToSizeString(progress.TotalBytes),
                percent,
                elapsed.ToString(FORMAT),
                remaining.ToString(FORMAT));
        }

        /// <summary>
        /// Needs exactly two tokens, organization then repository. Anything else gives null and
        /// prints the usage.
        /// </summary>
        static Parameters ParseParameters(string line)
        {
            string[] args = line.Trim().Split(
                " ", StringSplitOptions.RemoveEmptyEntries);

            if (args.Length != 2)
                return null;

            return new Parameters
            {
                Organization = args[0],
                Repository = args[1],
            };
        }

        class Parameters
        {
            internal string Organization;
            internal string Repository;
        }

        /// <summary>
        /// Reserved repository name that selects the directory-level backup instead of a single
        /// repository.
        /// </summary>
        const string BACKUP_REPOSITORIES_DIRECTORY = "repositories";
        /// <summary>
        /// Milliseconds between progress lines.
        /// </summary>
        const int PROGRESS_UPDATE_TIME = 500;
    }
}
