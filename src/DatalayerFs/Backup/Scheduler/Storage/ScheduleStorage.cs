/*
 * Manages the folder of daily schedule files: it deletes files that no longer hold entries and
 * lists the rest as pending, always skipping today's file. Emptiness is decided by an injected
 * ICheckEmptyScheduleFile. Today's file is excluded by exact string equality with the paths from
 * Directory.EnumerateFiles, so callers must pass the path in the same form. A missing directory
 * yields no deletions or an empty list, and only top-level files are considered.
 */
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace DatalayerFs.Backup.Scheduler.Storage
{
    public class ScheduleStorage
    {
        public interface ICheckEmptyScheduleFile
        {
            bool IsEmpty(string scheduleFile);
        }

        public static void DeleteEmptySchedules(
            string baseDirectory,
            string todayScheduleFile,
            ICheckEmptyScheduleFile emptyChecker)
        {
            if (!Directory.Exists(baseDirectory))
                return;

            foreach (string candidateFile in Directory.EnumerateFiles(baseDirectory))
            {
                if (candidateFile == todayScheduleFile)
                    continue;

                if (!emptyChecker.IsEmpty(candidateFile))
                    continue;

                mLog.DebugFormat("Schedule file {0} is completed. Deleting.", candidateFile);
                // Only files that the checker reports as empty are deleted, and only after the
                // path has been logged.
                File.Delete(candidateFile);
            }
        }

        public static List<string> GetPendingSchedulesFiles(
            string baseDirectory,
            string todayScheduleFile)
        {
            List<string> result = new List<string>();

            if (!Directory.Exists(baseDirectory))
                return result;

            foreach (string candidateFile in Directory.EnumerateFiles(baseDirectory))
            {
                if (candidateFile == todayScheduleFile)
                    continue;

                // Every file except today's is returned, empty or not, in enumeration order.
                result.Add(candidateFile);
            }

            return result;
        }

        static readonly ILog mLog = LogManager.GetLogger("BackupScheduleStorage");
    }
}
