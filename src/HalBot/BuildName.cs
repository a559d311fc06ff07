/*
 * Hands out release names "build-N" from a counter stored as plain text in buildname.txt under the
 * given folder; peeking returns the next name without storing it, while getting stores it. One
 * static lock covers both, whatever folder is passed.
 */
using System.Globalization;
using System.IO;

namespace HalBot
{
    /// <summary>
    /// Releases get sequential build names ("build-1", "build-2"...). The last one given is kept
    /// in a file under the bot's folder.
    /// </summary>
    internal static class BuildName
    {
        internal static string PeekNextPlasticBuildName(string basePath)
        {
            lock (mLock)
            {
                return FormatName(ReadLast(basePath) + 1);
            }
        }

        internal static string GetNextPlasticBuildName(string basePath)
        {
            lock (mLock)
            {
                // With "7" stored, this returns "build-8" and writes "8", whereas the peek returns
                // "build-8" and leaves "7".
                int next = ReadLast(basePath) + 1;
                File.WriteAllText(GetFilePath(basePath), next.ToString(CultureInfo.InvariantCulture));
                return FormatName(next);
            }
        }

        static int ReadLast(string basePath)
        {
            string filePath = GetFilePath(basePath);

            if (!File.Exists(filePath))
                return 0;

            int last;
            // NumberStyles.None rejects signs and separators; on any parse failure TryParse leaves
            // 0, so the next name is "build-1".
            int.TryParse(File.ReadAllText(filePath).Trim(), NumberStyles.None,
                CultureInfo.InvariantCulture, out last);
            return last;
        }

        static string FormatName(int number)
        {
            return "build-" + number.ToString(CultureInfo.InvariantCulture);
        }

        static string GetFilePath(string basePath)
        {
            return Path.Combine(basePath, "buildname.txt");
        }

        static readonly object mLock = new object();
    }
}
