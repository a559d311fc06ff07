/*
 * Builds a backup schedule limited by an activity date: only repositories selected by that date
 * are spread from a given UTC start over a time window in fixed-minute buckets. Run parses
 * six-token arguments through the nested Parameters class, requires the Jet datalayer, and echoes
 * the parsed values. It then has the datalayer write the schedule into a temp file. With -Execute
 * the schedule is made persistent under the backup start date-time and the temp file is deleted.
 * Otherwise the temp file is kept as a dry-run preview. Failures end with result code 1 and
 * success with 0.
 */
using System;
using System.Globalization;
using System.IO;

using Codice.CM.Data;
using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;

namespace Codice.CM.Server.Shell
{
    internal static class BackupSinceCommand
    {
        /// <summary>
        /// Each exit path ends by writing a command result. It is 1 for bad arguments, a non-Jet
        /// datalayer, an existing destination or any exception, and 0 after a dry run or a
        /// persisted schedule.
        /// </summary>
        internal static void Run(Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                // A parse failure of any kind prints the whole usage text.
                if (!Parameters.TryParse(line.ExtraInfo, out Parameters parameters))
                {
                    Parameters.PrintUsage(printer);
                    printer.WriteCommandResult(1);
                    return;
                }

                // Null when the server is not using the Jet file-system datalayer, which is the
                // only type the schedule calls are made on.
                DatalayerFs.FsDatalayer fsDatalayer = Datalayer.Fs();
                if (fsDatalayer == null)
                {
                    printer.Print("This command only works with Jet.");
                    printer.WriteCommandResult(1);
                    return;
                }

                // Echoes the parsed values before any file is written, so the operator can check
                // how the arguments were read.
                PrintParameters(parameters, printer);

                // Taken before the inner try so that both success and failure cleanup use the same
                // path.
                string backupStoredScheduleTmpFile = Utils.TempPath.GetTempFilePath();
                try
                {
                    // Named arguments keep the two UTC DateTime values apart, since they share a
                    // type and could be swapped without a compile error.
                    fsDatalayer.GenerateBackupScheduleForAllActiveSinceDateOnTmpFile(
                        utcActiveSinceDate: parameters.ActiveSinceDateUtc,
                        utcBackupDateTime: parameters.BackupStartDateUtc,
                        backupWindowSpan: parameters.BackupWindowSpan,
                        timeFrameBucketSizeMinutes: parameters.TimeFrameBucketSizeMinutes,
                        backupStoredScheduleTmpFile);

                    if (parameters.Execute)
                    {
                        // The persistent file is tied to the backup start, not the activity date.
                        // This returns false if the destination exists, and the temp file is then
                        // left in place.
                        if (!fsDatalayer.TryMakeTmpBackupSchedulePersistent(
                                backupStoredScheduleTmpFile,
                                parameters.BackupStartDateUtc,
                                out string archivedFilePath))
                        {
                            printer.Print("WARN: DESTINATION FILE ALREADY EXISTS! '{0}'",
                                archivedFilePath);
                            printer.WriteCommandResult(1);
                            return;
                        }

                        printer.Print("Schedule information at '{0}'", archivedFilePath);

                        // The temp file is removed only once its schedule has been persisted.
                        TrySafeDeleteFile(backupStoredScheduleTmpFile, printer);
                    }
                    else
                    {
                        // Dry run leaves the temp file on disk for reading.
                        printer.Print("Schedule information at '{0}'", backupStoredScheduleTmpFile);
                        printer.PrintRaw("If satisfied, use '-Execute' flag to actually run the command.");
                    }

                    // Reached by both the persisted and dry-run branches.
                    printer.WriteCommandResult(0);
                }
                catch (Exception)
                {
                    // Deletes the partial temp file before rethrowing, so the outer handler
                    // reports the original exception.
                    TrySafeDeleteFile(backupStoredScheduleTmpFile, printer);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Prints message and stack trace, including for exceptions rethrown from the inner
                // block.
                printer.Print("Error: {0} {1} {2}", ex.Message, Environment.NewLine, ex.StackTrace);
                printer.WriteCommandResult(1);
            }
        }

        /// <summary>
        /// Prints one line per parameter.
        /// </summary>
        static void PrintParameters(Parameters parameters, ProcessChannelPrinter channelPrinter)
        {
            channelPrinter.Print("Generating schedule file with the following parameters:");

            channelPrinter.Print("\tInclude repositories active since {0:yyyy/MM/dd}",
                parameters.ActiveSinceDateUtc);

            channelPrinter.Print("\tStart the backup at {0:yyyy/MM/dd HH:mm}",
                parameters.BackupStartDateUtc);

            // The "g" format prints the TimeSpan in short general form, e.g. six hours as 6:00:00.
            channelPrinter.Print("\tThe backups have {0:g} to complete",
                parameters.BackupWindowSpan);

            channelPrinter.Print("\tThe backup time bucket is {0} minutes",
                parameters.TimeFrameBucketSizeMinutes);

            // Prints the negation of Execute, so True means nothing will be persisted.
            channelPrinter.Print("\tDry run: {0}",
                !parameters.Execute);
        }

        /// <summary>
        /// Best-effort delete. A missing file is a no-op, and a warning is printed only when the
        /// file still exists after Delete failed.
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
        /// Immutable argument holder, created only by TryParse because the constructor is private.
        /// </summary>
        class Parameters
        {
            //utc time
            internal readonly DateTime ActiveSinceDateUtc;
            /// <summary>
            /// Start of the schedule, parsed from the second and third tokens.
            /// </summary>
            internal readonly DateTime BackupStartDateUtc;
            /// <summary>
            /// Window for all buckets, e.g. "06:00" is six hours.
            /// </summary>
            internal readonly TimeSpan BackupWindowSpan;
            /// <summary>
            /// Taken from int.TryParse with no range check, so zero or negative values pass.
            /// </summary>
            internal readonly int TimeFrameBucketSizeMinutes;
            /// <summary>
            /// True only when a sixth token is exactly "-Execute".
            /// </summary>
            internal readonly bool Execute;

            Parameters(
                DateTime activeSinceDateUtc,
                DateTime backupStartDateUtc,
                TimeSpan backupWindowSpan,
                int timeFrameBucketSizeMinutes,
                bool execute)
            {
                ActiveSinceDateUtc = activeSinceDateUtc;
                BackupStartDateUtc = backupStartDateUtc;
                BackupWindowSpan = backupWindowSpan;
                TimeFrameBucketSizeMinutes = timeFrameBucketSizeMinutes;
                Execute = execute;
            }

            public static void PrintUsage(ProcessChannelPrinter printer)
            {
                printer.Print("Invalid parameters. Usage: backupsince 2022/11/25 2023/02/14 01:23 06:00 15 [-Execute]");
                printer.Print("Where:");
                printer.Print("\t2022/11/25 would be the minimum write time for a repository to be backed up.");
                printer.Print("\t2023/02/14 would be the scheduled day (in yyyy/MM/dd format).");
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
            /// Expects active-since date, scheduled date, start time, window and bucket minutes,
            /// plus an optional -Execute. E.g. "2022/11/25 2023/02/14 01:23 06:00 15 -Execute"
            /// gives active since 2022-11-25 00:00 UTC, start 2023-02-14 01:23 UTC, six hours, 15
            /// minutes, execute.
            /// </summary>
            public static bool TryParse(string line, out Parameters parameters)
            {
                parameters = null;

                string[] lineParts = line.Trim().Split(
                    " ", StringSplitOptions.RemoveEmptyEntries);

                // Any other token count fails, so stray words are rejected rather than ignored.
                if (lineParts.Length < 5 || lineParts.Length > 6)
                    return false;

                const string EXECUTE_FLAG = "-Execute";

                bool execute = false;

                if (lineParts.Length == 6)
                {
                    // Ordinal, case-sensitive comparison: "-execute" fails the parse.
                    if (!string.Equals(lineParts[5], EXECUTE_FLAG))
                        return false;

                    execute = true;
                }

                // Date-only pattern, so the value is midnight UTC of that day.
                if (!TryParseDate(lineParts[0], out DateTime date))
                    return false;

                // Date and time were split into separate tokens, so they are rejoined with one
                // space to fit "yyyy/MM/dd HH:mm".
                if (!TryParseDateTime(
                        string.Join(' ', [lineParts[1], lineParts[2]]),
                        out DateTime dateTime))
                {
                    return false;
                }

                if (!TryParseTime(lineParts[3], out TimeSpan backupTimeWindow))
                    return false;

                if (!int.TryParse(lineParts[4], out int timeFrameBucketSizeMinutes))
                    return false;

                parameters = new Parameters(
                    date,
                    dateTime,
                    backupTimeWindow,
                    timeFrameBucketSizeMinutes,
                    execute);

                return true;
            }

            static bool TryParseDate(string date, out DateTime result)
            {
                // AssumeUniversal reads the text as UTC but returns it converted to local time
                // with Local kind. ToUniversalTime below brings it back to the typed UTC instant.
                if (!DateTime.TryParseExact(
                        date,
                        "yyyy/MM/dd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal,
                        out result))
                {
                    return false;
                }

                // re-check the flags: AssumeUniversal doesn't convert automatically
                result = result.ToUniversalTime();
                return true;
            }

            static bool TryParseDateTime(string dateTime, out DateTime result)
            {
                // Same AssumeUniversal handling as TryParseDate: the parse yields local time, and
                // ToUniversalTime restores the typed UTC value.
                if (!DateTime.TryParseExact(
                        dateTime,
                        "yyyy/MM/dd HH:mm",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal,
                        out result))
                {
                    return false;
                }

                // re-check the flags: AssumeUniversal doesn't convert automatically
                result = result.ToUniversalTime();
                return true;
            }

            /// <summary>
            /// Invariant culture, so "06:00" parses to six hours.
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
