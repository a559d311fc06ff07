using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.Utils.Unix
{
    /// <summary>
    /// Reads a colon-separated system database file such as /etc/passwd or /etc/group, skipping
    /// blank lines, comments and lines with fewer fields than needed. A missing or unreadable
    /// file gives no entries.
    /// </summary>
    static class UnixDatabaseFile
    {
        internal static IEnumerable<string[]> Read(string path, int minFields)
        {
            foreach (string line in ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#"))
                    continue;

                string[] fields = line.Split(':');

                if (fields.Length < minFields || fields[0].Length == 0)
                    continue;

                yield return fields;
            }
        }

        static string[] ReadLines(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return new string[0];

                return File.ReadAllLines(path);
            }
            catch (IOException ex)
            {
                mLog.WarnFormat("Cannot read {0}: {1}", path, ex.Message);
                return new string[0];
            }
            catch (System.UnauthorizedAccessException ex)
            {
                mLog.WarnFormat("Cannot read {0}: {1}", path, ex.Message);
                return new string[0];
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("UnixDatabaseFile");
    }
}
