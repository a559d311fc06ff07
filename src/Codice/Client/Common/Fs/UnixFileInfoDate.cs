/*
 * Reads a Unix file's modification time from its stat data and converts it to UTC.
 */
using System;

using Mono.Unix;

namespace Codice.Client.Common.Fs
{
    public static class UnixFileInfoDate
    {
        public static DateTime GetLastWriteTimeUtc(UnixFileSystemInfo entry)
        {
            return UnixDateConverter.GetUtcDateTimeFromTime(
                entry.ToStat().st_mtime);
        }
    }
}
