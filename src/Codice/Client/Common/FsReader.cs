/*
 * Reads directory listings through a pluggable IFsNodeReader and finds single entries by name in
 * them. GetFsNodeFromPath lists the parent directory and searches it for the last path component,
 * building a node from DirectoryInfo when the path has no parent. GetNodesHashed keys children
 * with PathHelper's path comparer for the dictionary overload of FindFsNode; both lookups return
 * FsNode.Missing instead of null when nothing matches.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.Utils;
using Codice.Client.Common.FsNodeReaders;

namespace Codice.Client.Common
{
    public class FsReader : IFsReader
    {
        /// <summary>
        /// Uses DefaultFsNodeReader.GetDefaultReader() as the listing source.
        /// </summary>
        public FsReader()
            : this(DefaultFsNodeReader.GetDefaultReader())
        {
        }

        public FsReader(IFsNodeReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            mDirNodesReader = reader;
        }

        public IReadOnlyList<FsNode> GetNodes(string directory)
        {
            return mDirNodesReader.GetDirectoryChildren(directory);
        }

        public FsNode GetFsNodeFromPath(string path)
        {
            // E.g. "/home/u/a.txt" gives name "a.txt" and directory "/home/u"; for a root such as
            // "/" or "C:\" GetDirectoryName returns null.
            string currentDirectoryName = Path.GetFileName(path);
            string directoryPath = Path.GetDirectoryName(path);

            // If there's no parent directory, it means path itself is the root of a volume or a UNC-like filesystem
            if (directoryPath == null)
                return GetRootDirectoryNode(path);

            IReadOnlyList<FsNode> childNodes = GetNodes(directoryPath);
            return FsReader.FindFsNode(childNodes, currentDirectoryName);
        }

        public static FsNode FindFsNode(IEnumerable<FsNode> fsNodes, string name)
        {
            // A null listing yields Missing rather than throwing; otherwise the scan is linear and
            // the first name match wins.
            if (fsNodes == null)
                return FsNode.Missing;

            foreach (var node in fsNodes)
            {
                if (PathHelper.IsSameName(node.Name, name))
                    return node;
            }

            return FsNode.Missing;
        }

        public static FsNode FindFsNode(Dictionary<string, FsNode> fsNodes, string name)
        {
            // Null or empty dictionaries short-circuit to Missing without a lookup.
            if (fsNodes == null || fsNodes.Count == 0)
                return FsNode.Missing;

            // Windows has case insensitive directories so MouseBase will not be equal to "MoUsEBase" so
            // we need to check with Path-specific comparator.
            FsNode result;
            if (fsNodes.TryGetValue(name, out result))
                return result;

            return FsNode.Missing;
        }

        public Dictionary<string, FsNode> GetNodesHashed(string directory)
        {
            IReadOnlyList<FsNode> children = GetNodes(directory);

            // Null from the reader is passed on as null, while an empty listing gives an empty
            // dictionary, so callers can tell the two apart.
            if (children == null)
                return null;

            if (children.Count == 0)
                return new Dictionary<string, FsNode>(0);

            Dictionary<string, FsNode> result = new Dictionary<string, FsNode>(
                children.Count, PathHelper.GetPathComparer());

            foreach (FsNode child in children)
            {
                // The indexer is used instead of Add, so children whose names are equal under the
                // comparer do not throw; the last one wins.
                result[child.Name] = child;
            }

            return result;
        }

        static FsNode GetRootDirectoryNode(string directory)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(directory);
            if (!dirInfo.Exists)
                return FsNode.Missing;

            // Volume roots get size 0, protection -1 and are never marked as symlinks; only the
            // read-only flag and write time come from the directory.
            return new FsNode(
                (dirInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly,
                true, dirInfo.LastWriteTimeUtc, dirInfo.Name,
                0, -1, false);
        }

        IFsNodeReader mDirNodesReader;

        public interface IFsNodeReader
        {
            IReadOnlyList<FsNode> GetDirectoryChildren(string directory);
        }
    }
}
