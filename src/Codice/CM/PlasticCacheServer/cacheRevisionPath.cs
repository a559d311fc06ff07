/*
 * Maps a revision id and segment to its cache file path and back. The id is written as uppercase
 * hexadecimal with at least two digits, and the file is placed in a folder named after its first
 * two characters. A segment of zero or more is appended after a dash, so revId 10 with segment 3
 * gives repFolder/0A/0A-3 and revId 300 with segment -1 gives repFolder/12/12C. The write variant
 * creates the revision folder if it is missing; the read variant only builds the path.
 */
using System;
using System.Globalization;
using System.IO;

namespace Codice.CM.PlasticCacheServer
{
    public static class CacheRevisionPath
    {
        internal static string GetFullPathToRead(
            string repFolder,
            long revId,
            long segment)
        {
            return GetFullPath(repFolder, revId, segment, false);
        }

        public static string GetFullPathToWrite(
            string repFolder,
            long revId,
            long segment)
        {
            return GetFullPath(repFolder, revId, segment, true);
        }

        internal static string GetRevisionHexId(long revId)
        {
            return revId.ToString("X2", CultureInfo.InvariantCulture);
        }

        internal static string GetFolderName(
            ReadOnlySpan<char> revHexId)
        {
            return revHexId.Slice(0, 2).ToString();
        }

        internal static string GetFolderPath(string repFolder, string revFolderName)
        {
            return Path.Combine(repFolder, revFolderName);
        }

        internal static ReadOnlySpan<char> GetRevisionHexIdFromPath(
            ReadOnlySpan<char> revPath)
        {
            ReadOnlySpan<char> revHexIdSegment = Path.GetFileName(revPath);

            int dash = revHexIdSegment.IndexOf('-');
            if (dash >= 0)
                return revHexIdSegment.Slice(0, dash);

            return revHexIdSegment;
        }

        /// <summary>
        /// Takes the file name up to its first dash and parses it as hexadecimal, so '0A-3' gives
        /// 10, while a name that is not hexadecimal throws.
        /// </summary>
        internal static long GetRevisionIdFromPath(ReadOnlySpan<char> revPath)
        {
            ReadOnlySpan<char> revHexId = GetRevisionHexIdFromPath(revPath);

            return long.Parse(
                revHexId,
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture);
        }

        internal static string GetFileName(string revHexId, long segment)
        {
            if (segment >= 0)
                return revHexId + '-' + segment.ToString();

            return revHexId;
        }

        static string GetFullPath(
            string repFolder,
            long revId,
            long segment,
            bool bEnsureRevisionFolderExists)
        {
            ReadOnlySpan<char> revHexId = GetRevisionHexId(revId).AsSpan();
            string folderPath = GetFolderPath(repFolder, GetFolderName(revHexId));

            if (bEnsureRevisionFolderExists &&
                !Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            string fileName = GetFileName(revHexId.ToString(), segment);

            return Path.Combine(folderPath, fileName);
        }
    }
}
