/*
 * Chooses how Linux directories are read: the native fts reader is tried only in a 64-bit process,
 * and any native failure falls back to the managed UnixFsNodeReader.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.Client.Common.FsNodeReaders
{
    public class LinuxFsNodeReader : FsReader.IFsNodeReader
    {
        public IReadOnlyList<FsNode> GetDirectoryChildren(string directory)
        {
            List<FsNode> selectedFsNodes = null;

            // A missing directory gives null here but an empty list from FindDirectoriesUnderPath.
            if (!Directory.Exists(directory))
                return selectedFsNodes;

            // A native success whose children stayed null, from an empty first fts read, is
            // returned as null without falling back.
            if (Is64BitOperatingSystem() &&
                LinuxFtsNativeNodeReader.TryGetDirectoryChildren(directory, out selectedFsNodes))
                return selectedFsNodes;

            return UnixFsNodeReader.GetDirectoryChildren(directory);
        }

        internal static List<string> FindDirectoriesUnderPath(string path)
        {
            List<string> directories = new List<string>();

            if (!Directory.Exists(path))
                return directories;

            if (Is64BitOperatingSystem() &&
                LinuxFtsNativeNodeReader.TryFindAllDirectoriesUnderPath(path, out directories))
                return directories;

            return UnixFsNodeReader.FindAllDirectoriesUnderPath(path);
        }

        static bool Is64BitOperatingSystem()
        {
            return IntPtr.Size == 8;
        }
    }
}
