/*
 * Keeps metered billing submit numbers in files: a shared file with a floor on its first line and
 * a high-water mark on its second, plus an optional per-organization file holding one override
 * number. An organization's effective number is the larger of the floor and its override.
 * GetOrZero logs unreadable files and counts them as zero, while Get lets the IOException from a
 * bad file propagate. Raise and RaiseEveryOrganizationToAtLeast hold the caller's lock across
 * read, compute and write. Every write goes through a temp file that is then moved over the
 * target.
 */
using System;
using System.Globalization;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.Server.Cloud
{
    internal static class SubmitNumberFile
    {
        /// <summary>
        /// Each source falls back to zero on its own, so one broken file does not hide the other;
        /// with floor 5 and an unreadable override the result is 5.
        /// </summary>
        internal static long GetOrZero(uint orgId)
        {
            return Math.Max(ReadFloorOrZero(), ReadOrganizationOverrideOrZero(orgId));
        }

        /// <summary>
        /// Gives the same value as GetOrZero when both files are readable, but throws instead of
        /// logging when either cannot be parsed.
        /// </summary>
        internal static long Get(uint orgId)
        {
            return Math.Max(ReadNumbers().Floor, ReadOrganizationOverride(orgId));
        }

        internal static long GetFloor()
        {
            return ReadNumbers().Floor;
        }

        internal static long GetHighWaterMark()
        {
            return ReadNumbers().HighWaterMark;
        }

        internal static long Raise(uint orgId, ILock activityLock)
        {
            activityLock.Acquire();
            try
            {
                Numbers numbers = ReadNumbers();
                // With high-water mark 7 and override 9, the new value is 10.
                long newValue = Math.Max(numbers.HighWaterMark, ReadOrganizationOverride(orgId)) + 1;

                // The floor is kept, so other organizations are unaffected. The shared file is
                // written before the organization file, so if the second write throws, the mark
                // has already been raised.
                WriteNumbers(new Numbers(numbers.Floor, newValue));
                WriteNumber(GetOrganizationWriteFilePath(orgId), newValue);

                mLog.WarnFormat("Raised the metered billing submit number of organization {0} to {1}.",
                    orgId, newValue);
                return newValue;
            }
            finally
            {
                // Runs even when a read throws on a bad file, so the lock is not left held.
                activityLock.Release();
            }
        }

        internal static long RaiseEveryOrganization(ILock activityLock)
        {
            // With zero as the lower bound, the result is the high-water mark plus one unless that
            // is negative.
            return RaiseEveryOrganizationToAtLeast(0, activityLock);
        }

        internal static long RaiseEveryOrganizationToAtLeast(long atLeast, ILock activityLock)
        {
            activityLock.Acquire();
            try
            {
                // With mark 7, atLeast 3 gives 8 and atLeast 20 gives 20.
                long newValue = Math.Max(ReadNumbers().HighWaterMark + 1, atLeast);

                // Setting the floor lifts every organization to at least this value without
                // touching their own files.
                WriteNumbers(new Numbers(newValue, newValue));

                mLog.WarnFormat("Raised the metered billing submit number of every organization to {0}.",
                    newValue);
                return newValue;
            }
            finally
            {
                activityLock.Release();
            }
        }

        private static long ReadFloorOrZero()
        {
            try
            {
                return ReadNumbers().Floor;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Unable to read the metered billing submit number floor, so usage is published without it " +
                    "and has to be replayed once the file is fixed. Error:{0}", e.Message);
                return 0;
            }
        }

        private static long ReadOrganizationOverrideOrZero(uint orgId)
        {
            try
            {
                return ReadOrganizationOverride(orgId);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Unable to read the metered billing submit number of organization {0}, so its usage is published without it " +
                    "and has to be replayed once the file is fixed. Error:{1}", orgId, e.Message);
                return 0;
            }
        }

        /// <summary>
        /// A missing file means usage has never been published, so it starts from zero. But an unreadable
        /// file must never be treated as zero: publishing again from zero would re-use submit numbers
        /// already published.
        /// </summary>
        private static Numbers ReadNumbers()
        {
            string path = CloudConfigFolder.GetSubmitNumbersFilePath(false);

            if (!File.Exists(path))
                return new Numbers(0, 0);

            // Lines after the second are ignored.
            string[] lines = ReadAllText(path).Split(Environment.NewLine, StringSplitOptions.None);

            // A file with fewer than two lines or a non-integer value throws rather than reading
            // as zero.
            if (lines.Length < 2 ||
                !TryParseNumber(lines[0], out long floor) ||
                !TryParseNumber(lines[1], out long highWaterMark))
                throw new IOException(string.Format(
                    "The metered billing submit number file '{0}' cannot be parsed.", path));

            return new Numbers(floor, highWaterMark);
        }

        private static long ReadOrganizationOverride(uint orgId)
        {
            // Reads build the path from the organization's config folder, while writes get theirs
            // from GetOrganizationFilePath.
            string path = GetOrganizationReadFilePath(orgId);

            // With no override file, only the floor applies to this organization.
            if (!File.Exists(path))
                return 0;

            string value = ReadAllText(path);

            if (!TryParseNumber(value, out long number))
                throw new IOException(string.Format(
                    "The metered billing submit number file '{0}' of organization {1} cannot be parsed.",
                    path, orgId));

            return number;
        }

        private static void WriteNumbers(Numbers numbers)
        {
            // Only writes ask for the directory to be created; a missing file on read already
            // counts as zero.
            WriteAtomically(
                CloudConfigFolder.GetSubmitNumbersFilePath(ensureDirectoryExists: true),
                Format(numbers.Floor) + Environment.NewLine + Format(numbers.HighWaterMark));
        }

        private static void WriteNumber(string path, long value)
        {
            WriteAtomically(path, Format(value));
        }

        /// <summary>
        /// Written to a temp file and then moved over the target, so a concurrent reader never sees a
        /// partially written number.
        /// </summary>
        private static void WriteAtomically(string path, string content)
        {
            // The temp file sits next to the target with a fixed name, so writers to the same path
            // need the activity lock held by the Raise methods.
            string tempPath = path + ".tmp";

            File.WriteAllText(tempPath, content);
            File.Move(tempPath, path, overwrite: true);
        }

        private static string ReadAllText(string path)
        {
            // Sharing read, write and delete lets this read run while another handle writes the
            // file or the temp file is moved over it.
            using (FileStream stream = new FileStream(path,
                       FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        private static bool TryParseNumber(string value, out long result)
        {
            // Trimming tolerates surrounding whitespace and newlines; a null value gives false.
            return long.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        private static string Format(long value)
        {
            // Invariant culture matches the parsing, so written values read back the same.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string GetOrganizationReadFilePath(uint orgId)
        {
            return Path.Combine(
                CloudConfigFolder.GetCloudConfigFolderForOrganization(orgId),
                ORGANIZATION_FILE_NAME);
        }

        private static string GetOrganizationWriteFilePath(uint orgId)
        {
            return CloudConfigFolder.GetOrganizationFilePath(orgId, ORGANIZATION_FILE_NAME);
        }

        private class Numbers
        {
            internal readonly long Floor;
            internal readonly long HighWaterMark;

            internal Numbers(long floor, long highWaterMark)
            {
                Floor = floor;
                HighWaterMark = highWaterMark;
            }
        }

        private const string ORGANIZATION_FILE_NAME = "submitnumber.dat";

        /// <summary>
        /// Uses the shared "Usage" logger.
        /// </summary>
        private static readonly ILog mLog = LogManager.GetLogger("Usage");
    }
}
