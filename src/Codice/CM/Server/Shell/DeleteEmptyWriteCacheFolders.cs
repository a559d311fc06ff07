/*
 * Removes empty folders from the cloud blob write cache by walking three levels below its root and
 * deleting from the deepest level upward. A folder is tried only after every subfolder under it
 * was removed, so a folder that still holds data also keeps all of its ancestors. Counters in one
 * shared Progress instance feed both the periodic and the final status lines.
 */
using ILog = Codice.LogWrapper.ILog;
using LogManager = Codice.LogWrapper.LogManager;
using ProcessChannelPrinter = Codice.CM.Server.Shell.ProcessChannelPrinter;

using System;
using System.IO;

using Codice.CM.Common;
using DatalayerFs;

namespace Codice.CM.Server.Shell
{
    internal static class DeleteEmptyWriteCacheFolders
    {
        /// <summary>
        /// Holds per-level totals and deletion counts. The top level is counted as orgs, the second
        /// as repos and the third as shards.
        /// </summary>
        private class Progress
        {
            internal int TotalShardFolders;
            internal int TotalRepoFolders;
            internal int TotalOrgFolders;
            internal int DeletedShardFolders;
            internal int DeletedRepoFolders;
            internal int DeletedOrgFolders;
        }

        internal static void Delete(
            Codice.CM.Server.WatchDog.ProcessChannel.Line line,
            Codice.CM.Server.WatchDog.ProcessChannel channel
        )
        {
            ProcessChannelPrinter printer =
              new ProcessChannelPrinter(line.Id, line.Command, channel);

            FsConf fsConf = FsConfParser.ParseFile(
                ServerConf.Get().GetFsConfFilePath(),
                DefaultJetStorageDirectoryPath.Get());

            // A missing config or an unset cache path is an error (result 1). A configured
            // directory that does not exist has nothing to clean, so it returns 0.
            if(fsConf == null || string.IsNullOrEmpty(fsConf.CloudBlobWriteCachePath))
            {
                printer.Print("The write cache path is not set.");
                printer.WriteCommandResult(1);
                return;
            }

            string writecachePath = fsConf.CloudBlobWriteCachePath;
            if(!Directory.Exists(writecachePath))
            {
                printer.Print("The write cache path is empty.");
                printer.WriteCommandResult(0);
                return;
            }

            // Progress is printed at most about every five seconds, checked once per second-level
            // folder, so long walks show output without flooding the channel.
            int lastPrint = Environment.TickCount;

            Progress progress = new Progress();
            try
            {
                foreach (string processorFolder in Directory.GetDirectories(writecachePath))
                {
                    progress.TotalOrgFolders++;
                    bool processorFolderEmpty = true;

                    foreach (string orgFolder in Directory.GetDirectories(processorFolder))
                    {
                        progress.TotalRepoFolders++;
                        bool orgFolderEmpty = true;

                        if (Environment.TickCount - lastPrint > 5000)
                        {
                            printer.Print(GetProgressString(progress));
                            lastPrint = Environment.TickCount;
                        }

                        foreach (string shardFolder in Directory.GetDirectories(orgFolder))
                        {
                            progress.TotalShardFolders++;

                            // A shard that cannot be deleted marks both of its parents as
                            // non-empty, so neither parent is attempted.
                            if (DeleteFolder(shardFolder))
                            {
                                progress.DeletedShardFolders++;
                                continue;
                            }

                            orgFolderEmpty = false;
                            processorFolderEmpty = false;
                        }

                        if (!orgFolderEmpty)
                        {
                            continue;
                        }

                        // Deletion is tried only when every subfolder went. It still fails if
                        // loose files remain, and that keeps the top-level folder as well.
                        if (DeleteFolder(orgFolder))
                        {
                            progress.DeletedRepoFolders++;
                            continue;
                        }

                        processorFolderEmpty = false;
                    }

                    if (!processorFolderEmpty)
                    {
                        continue;
                    }

                    if (DeleteFolder(processorFolder))
                    {
                        progress.DeletedOrgFolders++;
                    }
                }

                printer.Print("OK. " + GetProgressString(progress));
                printer.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                printer.Print("Error: " + ex.Message);
                printer.WriteCommandResult(1);
            }
        }

        /// <summary>
        /// Directory.Delete without the recursive flag removes only an empty folder. A folder with
        /// content, or any I/O or permission error, yields false instead of throwing, so one
        /// stubborn folder does not abort the sweep.
        /// </summary>
        private static bool DeleteFolder(string path)
        {
            try
            {
                Directory.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sums all three levels for the headline. For example, 3 of 5 shards, 1 of 2 repos and 0
        /// of 1 org deleted gives "Cleaned 4/8 folders (0/1 orgs, 1/2 reps)."
        /// </summary>
        private static string GetProgressString(Progress progress)
        {
            return string.Format("Cleaned {0}/{1} folders ({2}/{3} orgs, " +
                "{4}/{5} reps).",
                progress.DeletedShardFolders + progress.DeletedRepoFolders +
                    progress.DeletedOrgFolders,
                progress.TotalShardFolders + progress.TotalRepoFolders +
                    progress.TotalOrgFolders,
                progress.DeletedOrgFolders, progress.TotalOrgFolders,
                progress.DeletedRepoFolders, progress.TotalRepoFolders);
        }

        private static readonly ILog mLog = LogManager.GetLogger(
            "DeleteEmptyWriteCacheFolders");
    }
}
