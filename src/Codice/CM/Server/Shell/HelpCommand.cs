/*
 * Sends one ack line per shell command, each a tab-indented name with its argument syntax and a
 * short description. Some entries appear only on cloud2 servers. A result of 0 always follows.
 */
using System;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class HelpCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);

            // Read once, before the try block, so every conditional entry below sees the same
            // answer. If reading the configuration throws, no result line is sent.
            bool isCloud2 = ServerConf.Get().IsCloud2();

            try
            {
                // Each entry is sent as its own ack line, so the client sees the help text in this
                // order.
                printer.Print("\t'gcinfo' shows info about garbage collection");
                printer.Print("\t'runtimeinfo' shows info about the runtime and OS");
                printer.Print("\t'procinfo' shows process info");
                printer.Print("\t'gc' runs garbage collector");
                printer.Print("\t'collect' runs GC.Collect");
                printer.Print("\t'gccompact' runs garbage collector compacting memory");
                printer.Print("\t'gcflavor' show gc flavor");
                printer.Print("\t'stats' shows network stats");
                printer.Print("\t'cleanpermissionscache' cleans permissions cache");
                printer.Print("\t'perfcounters' shows the available perf counters");
                printer.Print("\t'cachestats [<path>]' shows the usage of the blob cache");
                printer.Print("\t'showmethodlist' shows active requests");
                printer.Print("\t'conns' shows all network connections");
                printer.Print("\t'netpause' pauses the network connections - current connections are broken and new ones rejected");
                printer.Print("\t'netrestart' restarts the network connections");
                printer.Print("\t'shutdown' performs a controlled stop, first stops accepting new requests, then waits for all requests to finish");
                // This text says the command is available only in the cm shell.
                printer.Print("\t'htop' shows an interactive GUI with performance info. Available for cm shell only)");
                // The optional argument is shown for cloud2 servers, where users and groups are
                // held per organization.
                printer.Print("\t'reloadusers [organization]' reload users/groups in the SEIDProvider. Specify an organization name for cloud2 servers");
                // 'reloadallusers' is listed only when isCloud2 is true.
                if (isCloud2)
                {
                    printer.Print("\t'reloadallusers' reloads users/groups in the SEIDProvider for all organizations");
                }
                // Angle brackets mark required arguments and square brackets mark optional ones.
                // The nested brackets mean the last value can only be given together with
                // unity_org_id.
                printer.Print("\t'createorganization <org_name> <org_id> <org_owner> [<unity_org_id> [unity|cloud]]' creates a new organization with specified required parameters");
                printer.Print("\t'backup organization rep' executes a backup for the given organization and repository (experimental, cloud bucket settings required)");
                printer.Print("\t'backupall yyyy/MM/dd HH:mm HH:mm NN' creates a schedule to backup all repositories. Use 'backupall help' for further information.");
                printer.Print("\t'backupsince yyyy/MM/dd yyyy/MM/dd HH:mm HH:mm NN' creates a schedule to backup all repositories since a given date. Use 'backupsince help' for further information.");
                printer.Print("\t'cleanuporganizations [--skip <org_id>(,<org_id>)*] [--preview]' deletes unreachable organizations. Use 'skip 1,2' to skip those organizaions");
                printer.Print("\t'cleanupallrepositories [--preview]' deletes all the unreachable repositories for every organization.");
                printer.Print("\t'cleanuprepositories [--preview] <<orgId> <repId> | --file <path>>' deletes the specified repositories if they don't exist in jet.");
                // These two lines carry an extra indent because they explain the two argument
                // forms of 'cleanuprepositories' above.
                printer.Print("\t    Use <orgId> <repId> to delete a concrete unreachable repo.");
                printer.Print("\t    Use --file <path> to give a path to a CSV file  with format: orgId, repId.");
                printer.Print("\t'fixorganizationusage <orgId> [<repId>] [--execute]' fixes the usage for the specified organization and repository. Skip --execute to only show what would be done.");
                printer.Print("\t'fixrepositoryusages [--preview]' removes usages for non-existing repositories");
                printer.Print("\t'updatecounters [orgId]' updates repository usage counters for the specified organization, or all organizations if none is specified");
                // OrganizationReadonlyCommand's parser also accepts an optional third argument, a
                // read-only reason, which this line does not show.
                printer.Print("\t'organization-readonly <enable|disable> <organization>' enables or disables read-only mode for the specified organization.");
                printer.Print("\t'server-readonly <enable|disable> enables or disables read-only mode for the entire server.");
                // The three isCloud2 blocks below list the hashing-algorithm, usage-baseline and
                // submit-number commands, which appear only on cloud2 servers.
                if (isCloud2)
                {
                    printer.Print("\t'repository-hashing-algorithm <get|set|delete> <organization-id> <repository-id> [<md5|sha1|xxhash128>]' gets, sets or removes the preferred hashing algorithm for a repository.");
                }
                if (isCloud2)
                {
                    printer.Print("\t'monthly-usage-baseline [--execute]' sends the usage baseline of the current month for every organization to Metered Billing 2.0. Skip --execute to only show what would be sent.");
                }
                if (isCloud2)
                {
                    printer.Print("\t'usage-submit-number <org_id> [--raise]' shows the Metered Billing 2.0 submit number an organization publishes with, and moves it up by one. The month before the raise must be replayed at the new number or it stops counting.");
                    printer.Print("\t'usage-submit-number-every-organization [--raise [--at-least <number>]]' does the same for every organization on the server, in a single write. Use --at-least to land on a given number so several servers end up on the same one.");
                }
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}
