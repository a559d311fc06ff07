/*
 * Maps a shell command name read from the watchdog process channel to the handler that runs it.
 * Execute switches on line.Command, hands the line and channel to the matching handler and returns
 * true, while an unrecognised name falls through to the default case and returns false. Apart from
 * shutdown and shellinfo, every handler receives only the line and the channel, so any arguments a
 * command needs travel inside the line, such as its extra info text.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;

namespace Codice.CM.Server.Shell
{
    /// <summary>
    /// Holds no fields, so each call depends only on the arguments passed to Execute and nothing
    /// carries over between commands.
    /// </summary>
    internal static class ExecuteShellCommands
    {
        /// <summary>
        /// Returns true when the command name is handled here, and false otherwise so that the
        /// caller can try other handlers. Names are matched exactly and case-sensitively, and each
        /// handler writes its own result to the channel.
        /// </summary>
        internal static bool Execute(
            Codice.CM.Server.WatchDog.ProcessChannel.Line line,
            Codice.CM.Server.WatchDog.ProcessChannel channel,
            Action stopMainLoop,
            ShellChannel.ChannelId channelId,
            List<RunningSocketBasedServer> socketServers)
        {
            // Duplicate case labels do not compile in C#, so each command name reaches exactly one
            // handler, and the order of the cases has no effect on which one runs.
            switch (line.Command)
            {
                case "help":
                    HelpCommand.Run(line, channel);
                    return true;

                case "gcinfo":
                    GcInfoCommand.Run(line, channel);
                    return true;

                case "runtimeinfo":
                    RuntimeInfoCommand.Run(line, channel);
                    return true;

                case "procinfo":
                    ProcInfoCommand.Run(line, channel);
                    return true;

                case "gc":
                    GcCommand.Run(line, channel);
                    return true;

                case "gccompact":
                    GcCompactCommand.Run(line, channel);
                    return true;

                case "collect":
                    CollectCommand.Run(line, channel);
                    return true;

                case "gcflavor":
                    GcFlavorCommand.Run(line, channel);
                    return true;

                case "stats":
                    NetworkStatsCommand.Run(line, channel);
                    return true;

                case "cleanpermissionscache":
                    CleanPermissionCachesCommand.Run(line, channel);
                    return true;

                case "perfcounters":
                    PrintPerfCountersCommand.Run(line, channel);
                    return true;

                case "cachestats":
                    PrintLeastRecentlyUsedStats.Run(line, channel);
                    return true;

                // The plain and -noheader names both reach ShowMethodListCommand and differ only
                // in which of its two methods runs.
                case "showmethodlist":
                    ShowMethodListCommand.Print(line, channel);
                    return true;

                case "showmethodlist-noheader":
                    ShowMethodListCommand.PrintNoHeader(line, channel);
                    return true;

                // Same pattern as showmethodlist: both connection names reach
                // ShowConnectionsCommand through two separate methods.
                case "conns":
                    ShowConnectionsCommand.Print(line, channel);
                    return true;

                case "conns-noheader":
                    ShowConnectionsCommand.PrintNoHeader(line, channel);
                    return true;

                case "netpause":
                    NetPauseCommand.Run(line, channel);
                    return true;

                case "netrestart":
                    NetRestartCommand.Run(line, channel);
                    return true;

                // Only this command receives the main loop stop action.
                case "shutdown":
                    Codice.CM.Server.WatchDog.ShutdownCommand.Run(
                        line, channel, stopMainLoop);
                    return true;

                // Only this command receives the channel id and the list of running socket
                // servers.
                case "shellinfo":
                    ShellInfoCommand.Run(line, channel, channelId, socketServers);
                    return true;

                case "ping":
                    PingCommand.Run(line, channel);
                    return true;

                case "reloadusers":
                    ReloadUsersCommand.Run(line, channel);
                    return true;

                case "reloadallusers":
                    ReloadAllOrganizationUsersCommand.Run(line, channel);
                    return true;

                // The singular and plural names reach two different classes, so a command typed
                // without the final "s" takes another code path.
                case "createorganization":
                    CreateOrganizationCommand.Run(line, channel);
                    return true;

                // Expects PREFIX START_ID END_ID OWNER in the extra info and creates one cloud
                // organization per id in the inclusive range, for example org5 to org7 for "org 5
                // 7 bob".
                case "createorganizations":
                    CreateOrganizationsCommand.Run(line, channel);
                    return true;

                // Three backup names reach three separate command classes rather than one class
                // with options.
                case "backup":
                    BackupCommand.Run(line, channel);
                    return true;

                case "backupall":
                    BackupAllCommand.Run(line, channel);
                    return true;

                case "backupsince":
                    BackupSinceCommand.Run(line, channel);
                    return true;

                // The three htop names reach three methods of HtopStatsCommand, one for info, one
                // for stats and one for the last hour of requests.
                case "htop-info":
                    HtopStatsCommand.GetInfo(line, channel);
                    return true;

                case "htop-stats":
                    HtopStatsCommand.GetStats(line, channel);
                    return true;

                case "htop-requests-last-hour":
                    HtopStatsCommand.GetRequests(line, channel);
                    return true;

                case "cleanuporganizations":
                    CleanupOrganizationsCommand.Run(line, channel);
                    return true;

                case "cleanupallrepositories":
                    CleanupAllRepositoriesCommand.Run(line, channel);
                    return true;

                case "cleanuprepositories":
                    CleanupRepositoriesCommand.Run(line, channel);
                    return true;

                case "fixrepositoryusages":
                    FixRepositoriesUsageCommand.Run(line, channel);
                    return true;

                case "updatecounters":
                    UpdateCountersCommand.Run(line, channel);
                    return true;

                case "organization-readonly":
                    OrganizationReadonlyCommand.Run(line, channel);
                    return true;

                case "server-readonly":
                    ServerReadonlyCommand.Run(line, channel);
                    return true;

                // Runs a dry run unless --execute is given, and fixes one repository or every
                // candidate repository of the organization depending on whether a repId follows
                // the organization id.
                case "fixorganizationusage":
                    FixOrganizationUsageCommand.Run(line, channel);
                    return true;

                case "monthly-usage-baseline":
                    MonthlyUsageBaselineCommand.Run(line, channel);
                    return true;

                // The single-organization and every-organization forms call two methods of
                // UsageSubmitNumberCommand.
                case "usage-submit-number":
                    UsageSubmitNumberCommand.RunForOrganization(line, channel);
                    return true;

                case "usage-submit-number-every-organization":
                    UsageSubmitNumberCommand.RunForEveryOrganization(line, channel);
                    return true;

                // Needs a backup base path as extra info; without one it prints a message and
                // writes result 1 instead of moving anything.
                case "delete-unused-jet-files-for-projects":
                    DeleteUnusedJetFilesForProjectTypeRepositories.Delete(line, channel);
                    return true;

                // Takes no arguments and reads the write cache path from the Jet storage
                // configuration; a cache path that is absent on disk ends with result 0.
                case "delete-empty-write-cache-folders":
                    DeleteEmptyWriteCacheFolders.Delete(line, channel);
                    return true;

                case "schedule-workspaces-retention":
                    ScheduleWorkspacesRetention.Schedule(line, channel);
                    return true;

                case "verify-jet-integrity":
                    VerifyJetIntegrityCommand.Run(line, channel);
                    return true;

                case "repository-hashing-algorithm":
                    RepositoryHashingAlgorithmCommand.Run(line, channel);
                    return true;

                // No result is written to the channel on this path, and the line is left
                // untouched.
                default:
                    return false;
            }
        }
    }
}
