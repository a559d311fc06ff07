/*
 * Managed Unix reader used on Mac and as the Linux fallback: it turns one directory's entries into
 * FsNode objects, skipping directories that WkChecker flags, and collects every directory under a
 * path by an iterative depth-first walk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Codice.Utils.Unix;

namespace Codice.Client.Common.FsNodeReaders
{
    public static class UnixFsNodeReader
    {
        internal static List<FsNode> GetDirectoryChildren(string directory)
        {
            List<UnixEntry> entries = GetFileSystemEntries(directory);
            // Null means the directory does not exist, as opposed to an empty list.
            if (entries == null)
                return null;

            List<FsNode> result = new List<FsNode>();
            foreach (UnixEntry entry in entries)
            {
                if (entry.IsDirectory && WkChecker.IsWkConfigDir(entry.Name))
                    continue;

                // 128 is octal 0200, the owner write bit; the entry is read-only when that bit is
                // clear.
                bool readOnly = (entry.Mode & OWNER_WRITE_PERMISSION) != OWNER_WRITE_PERMISSION;
                // build FsNode with NFD normalization due to some dependencies to GetFullPath
                // and inodes with different NFD and NFC formats
                FsNode fsNode = new FsNode(
                    readOnly, entry.IsDirectory, entry.LastWriteTimeUtc, entry.Name.Normalize(NormalizationForm.FormD),
                    entry.Size, entry.Mode, entry.IsSymbolicLink);
                result.Add(fsNode);
            }

            return result;
        }

        internal static List<string> FindAllDirectoriesUnderPath(string path)
        {
            List<string> directories = new List<string>();
            if (!Directory.Exists(path))
                return directories;

            // A stack instead of recursion keeps deep trees off the call stack; the root goes in
            // first as an absolute path, so an existing path never gives an empty result.
            Stack<string> pending = new Stack<string>();
            pending.Push(Path.GetFullPath(path));

            while (pending.Count > 0)
            {
                string currentPath = pending.Pop();
                directories.Add(currentPath);

                foreach (UnixEntry entry in UnixFileSystem.GetDirectoryEntries(currentPath))
                {
                    // Unlike the native fts walk, directories that WkChecker flags are not
                    // filtered out here.
                    if (!entry.IsDirectory)
                        continue;

                    pending.Push(entry.FullPath);
                }
            }

            return directories;
        }

        static List<UnixEntry> GetFileSystemEntries(string directory)
        {
            if (!UnixFileSystem.Exists(directory))
                return null;

            try
            {
                return UnixFileSystem.GetDirectoryEntries(directory);
            }
            catch (Exception ex)
            {
                // Rewraps any error with the directory appended to the message, keeping the
                // original as the inner exception.
                throw new Exception(string.Format("{0} ({1})", ex.Message, directory), ex);
            }
        }

        const int OWNER_WRITE_PERMISSION = 128;
    }
}
