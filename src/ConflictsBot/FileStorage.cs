/*
 * Keeps the ready branches in one text file, which each call reads whole and rewrites whole under
 * a per-instance lock; a missing file reads as empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ConflictsBot
{
    /// <summary>
    /// The branches found ready to merge (no conflicts with the trunk), one "repository|branch
    /// id|branch name" line each in a text file.
    /// </summary>
    internal class FileStorage
    {
        internal FileStorage(string filePath)
        {
            mFilePath = filePath;
        }

        internal void SetReady(string repository, int branchId, string branchName, bool bIsReady)
        {
            lock (mLock)
            {
                List<string> lines = Read();
                // The key ends with the separator, so branch id 12 matches "repo|12|..." but not
                // "repo|123|...". Lines are keyed by id, so a renamed branch replaces its old
                // line.
                string key = repository + SEPARATOR + branchId + SEPARATOR;

                lines.RemoveAll(l => l.StartsWith(key, StringComparison.Ordinal));

                if (bIsReady)
                    lines.Add(key + branchName);

                File.WriteAllLines(mFilePath, lines);
            }
        }

        internal void RenameRepository(string oldName, string newName)
        {
            lock (mLock)
            {
                string prefix = oldName + SEPARATOR;
                // Only the leading repository field changes; the id and the branch name are kept.
                File.WriteAllLines(mFilePath, Read().Select(l =>
                    l.StartsWith(prefix, StringComparison.Ordinal)
                        ? newName + SEPARATOR + l.Substring(prefix.Length)
                        : l));
            }
        }

        List<string> Read()
        {
            if (!File.Exists(mFilePath))
                return new List<string>();

            // Blank lines are skipped, so they disappear on the next rewrite.
            return File.ReadAllLines(mFilePath).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        }

        readonly string mFilePath;
        readonly object mLock = new object();

        const char SEPARATOR = '|';
    }
}
