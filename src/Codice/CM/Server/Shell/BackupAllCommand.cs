/*
 * Builds a backup schedule for all repositories, starting at a given UTC date and time and spread
 * over a time window in fixed-size minute buckets. Run parses the argument text through the nested
 * Parameters class, requires the Jet file-system datalayer, and has it write the schedule into a
 * fresh temp file. Without -Execute that temp file is kept for inspection. With it, the datalayer
 * makes the schedule persistent under the start date-time and the temp file is deleted. Failures
 * end with result code 1 and success with 0.
 */
using System;
using System.Globalization;
using System.IO;

using Codice.CM.Data;
using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;

namespace Codice.CM.Server.Shell
{
    internal static class BackupAllCommand
    {
        /// <summary>
        /// Each exit path ends by writing a command result. It is 1 for bad arguments, a non-Jet
        /// datalayer, an existing destination file or any exception, and 0 for a finished dry run
        /// or a persisted schedule.
        /// </summary>
        internal static void Run(Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                // Any parse failure prints the whole usage text, whatever the reason.
                if (!Parameters.TryParse(line.ExtraInfo, out Parameters parameters))
                {
                    Parameters.PrintUsage(printer);
                    printer.WriteCommandResult(1);
                    return;
                }

                // Datalayer.Fs() gives null when the server does not run the Jet datalayer, and
                // the schedule methods below are only called on that type.
                DatalayerFs.FsDatalayer fsDatalayer = Datalayer.Fs();
                if (fsDatalayer == null)
                {
                    printer.Print("This command only works with JET.");
                    printer.WriteCommandResult(1);
                    return;
                }

                bool dryRun = !parameters.Execute;
                // The path is taken before the inner try so that the success path and the failure
                // cleanup both refer to the same file.
                string backupStoredScheduleTmpFile = Utils.TempPath.GetTempFilePath();
                try
                {
                    // Example: start 01:23, window 06:00 and bucket 15 give buckets at 01:23,
                    // 01:38, 01:53 and so on until 07:23.
                    fsDatalayer.GenerateBackupScheduleForAllOnTmpFile(
                        parameters.UtcStartDateTime,
                        parameters.BackupWindowSpan,
                        parameters.TimeFrameBucketSizeMinutes,
                        backupStoredScheduleTmpFile);

                    // The dry run returns before any cleanup, so the temp file stays on disk for
                    // the operator to read.
                    if (dryRun)
                    {
                        printer.Print("Schedule information at '{0}'", backupStoredScheduleTmpFile);
                        printer.PrintRaw("If satisfied, use '-Execute' flag to actually run the command.");
                        printer.WriteCommandResult(0);
                        return;
                    }

                    // This returns false when the destination already exists. The out path is
                    // still filled so the warning can name the blocking file, and the temp file is
                    // left in place on that path.
                    if (!fsDatalayer.TryMakeTmpBackupSchedulePersistent(
                            backupStoredScheduleTmpFile,
                            parameters.UtcStartDateTime,
                            out string archivedFilePath))
                    {
                        printer.Print("WARN: DESTINATION FILE ALREADY EXISTS! '{0}'",
                            archivedFilePath);
                        printer.WriteCommandResult(1);
                        return;
                    }

                    printer.Print("Schedule information at '{0}'", archivedFilePath);
                    TrySafeDeleteFile(backupStoredScheduleTmpFile, printer);
                    printer.WriteCommandResult(0);
                }
                catch (Exception)
                {
                    // Cleanup runs before rethrowing. TrySafeDeleteFile catches its own deletion
                    // errors, so the original exception reaches the outer handler.
                    TrySafeDeleteFile(backupStoredScheduleTmpFile, printer);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // This also handles exceptions rethrown from the inner block, reporting message
                // and stack trace.
                printer.Print(
                    "Error: {0} {1} {2}", ex.Message, Environment.NewLine, ex.StackTrace);
                printer.WriteCommandResult(1);
            }
        }

        /// <summary>
        /// Best-effort delete. A missing file is a no-op. If Delete throws but the file is gone
        /// anyway, nothing is printed, and only a file that survives a failed delete produces a
        /// warning line.
        /// </summary>
        static void TrySafeDeleteFile(string filePath, ProcessChannelPrinter channelPrinter)
        {
            try
            {
                if (!File.Exists(filePath))
                    return;

                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                if (!File.Exists(filePath))
                    return;

                channelPrinter.Print("Tmp file {0} cannot be deleted. Error:{1}",
                    filePath, ex.Message);
            }
        }

        /// <summary>
        /// Immutable argument holder whose constructor is private, so instances come only from
        /// TryParse.
        /// </summary>
        class Parameters
        {
            //utc time
            internal readonly DateTime UtcStartDateTime;
            internal readonly TimeSpan BackupWindowSpan;
            /// <summary>
            /// Taken as-is from int.TryParse with the current culture, so zero or negative values
            /// are not rejected here.
            /// </summary>
            internal readonly int TimeFrameBucketSizeMinutes;
            internal readonly bool Execute;

            Parameters(
                DateTime utcStartDateTime,
                TimeSpan backupWindowSpan,
                int timeFrameBucketSizeMinutes,
                bool execute)
            {
                UtcStartDateTime = utcStartDateTime;
                BackupWindowSpan = backupWindowSpan;
                TimeFrameBucketSizeMinutes = timeFrameBucketSizeMinutes;
                Execute = execute;
            }

            public static void PrintUsage(ProcessChannelPrinter printer)
            {
                printer.Print("Invalid parameters. Usage: backupall 2021/02/16 01:23 06:00 15 [-Execute]");
                printer.Print("Where:");
                printer.Print("\t2021/02/16 would be the scheduled day (in yyyy/MM/dd format).");
                printer.Print("\t01:23 would be the start time in UTC (in HH:mm format).");
                printer.Print("\t06:00 would be the time window to complete all backups (in HH:mm format).");
                printer.Print("\t15 would be the size of each timeframe bucket (in mm format).");
                printer.Print("\tIf -Execute is not added, the command runs in \"dry-run\" mode.");
                printer.Print("\tIn this mode, schedule information is stored into a text file for reading.");
                printer.Print("");
                printer.Print("\tNote (1):");
                printer.Print("\t      If the backup starts at 01:23 and the span is 06:00 with 15-minute buckets,");
                printer.Print("\t      this means that all of the repositories will be scheduled for backup in an");
                printer.Print("\t      uniform way starting at 01:23 UTC until 07:23 UTC.");
                printer.Print("\t      First bucket will start at 01:23, second bucket will start at 01:38,");
                printer.Print("\t      third bucket will start at 01:53, and so on.");
                printer.Print("");
                printer.Print("\tNote (2):");
                printer.Print("\t      This command does time wrapping.");
                printer.Print("\t      If you set start time to be 22:00 UTC, time window to be 06:00,");
                printer.Print("\t      and scheduled day to be 2023/02/24, the backups will be scheduled:");
                printer.Print("\t      2023/02/14 from 00:00 UTC to 04:00 UTC");
                printer.Print("\t      2023/02/14 from 22:00 UTC to 23:59 UTC");
                printer.Print("\t      The goal is to be able to schedule all backups on the same day,");
                printer.Print("\t      but at night, when the server's load is expected to be lower.");
            }

            /// <summary>
            /// Expects date, start time, window and bucket minutes, plus an optional -Execute.
            /// RemoveEmptyEntries collapses repeated spaces. E.g. "2021/02/16 01:23 06:00 15" gives
            /// start 2021-02-16 01:23 UTC, a 6-hour window, 15-minute buckets and a dry run.
            /// </summary>
            public static bool TryParse(string line, out Parameters parameters)
            {
                parameters = null;

                string[] lineParts = line.Trim().Split(
                    " ", StringSplitOptions.RemoveEmptyEntries);

                // Any other token count fails before parsing, so extra words are rejected rather
                // than ignored.
                if (lineParts.Length < 4 || lineParts.Length > 5)
                    return false;

                const string EXECUTE_FLAG = "-Execute";

                bool execute = false;

                if (lineParts.Length == 5)
                {
                    // Ordinal, case-sensitive comparison: "-execute" makes the whole parse fail.
                    if (!string.Equals(lineParts[4], EXECUTE_FLAG))
                        return false;

                    execute = true;
                }

                // Splitting separated the date and the time, so they are rejoined with one space
                // to match "yyyy/MM/dd HH:mm".
                if (!TryParseDateTime(
                        string.Join(' ', [lineParts[0], lineParts[1]]),
                        out DateTime dateTime))
                {
                    return false;
                }

                if (!TryParseTime(lineParts[2], out TimeSpan backupTimeWindow))
                    return false;

                if (!int.TryParse(lineParts[3], out int timeFrameBucketSizeMinutes))
                    return false;

                parameters = new Parameters(
                    dateTime,
                    backupTimeWindow,
                    timeFrameBucketSizeMinutes,
                    execute);

                return true;
            }

            static bool TryParseDateTime(string date, out DateTime dateTime)
            {
                // AssumeUniversal reads the text as UTC but, without AdjustToUniversal, returns it
                // converted to local time with Local kind. ToUniversalTime below restores the UTC
                // instant that was typed.
                if (!DateTime.TryParseExact(
                        date,
                        "yyyy/MM/dd HH:mm",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal,
                        out dateTime))
                {
                    return false;
                }

                // re-check the flags: AssumeUniversal doesn't convert automatically
                dateTime = dateTime.ToUniversalTime();
                return true;
            }

            /// <summary>
            /// Parsed with invariant culture, so "06:00" gives six hours.
            /// </summary>
            static bool TryParseTime(string input, out TimeSpan timeSpan)
            {
                return TimeSpan.TryParseExact(
                    input,
                    @"h\:mm",
                    CultureInfo.InvariantCulture,
                    out timeSpan);
            }
        }
    }
}
