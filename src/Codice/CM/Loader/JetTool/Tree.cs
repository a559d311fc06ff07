/*
 * Reads a repository's directory-tree storage, where trees.idx maps directory revision ids to
 * offsets in trees.dat. Each trees.dat entry lists child rows whose names live in names.dat and
 * whose xlink targets live in xlinks.dat. ValidateRevisions resolves a path to one or more
 * repositories, gathers index rows through GetValidChildrenOffsets, and reports any non-xlink
 * child whose revision id is not in the repository's revision index. PrintDirChildren finds one
 * directory's offset with GetDirectoryRevisionOffset and prints each child, resolving names and
 * xlink targets. The tree files are memory-mapped and read through raw pointers, and every
 * acquired reader, pointer and file is released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Server;

using DatalayerFs;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Tree;

using SilentActiveAlertTopic = Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic;

namespace Codice.CM.Loader.JetTool
{
    internal static class Tree
    {
        internal static void ValidateRevisions(string basePath)
        {
            // Accepts either one repository path or a base path whose repositories are each
            // validated.
            string fullBasepath = Path.GetFullPath(basePath);

            // A path recognised as a repository is validated on its own, and no other repositories
            // are looked for.
            if (RepositoryBasePath.IsRepositoryPath(fullBasepath))
            {
                ValidateRevisionsOnRepository(fullBasepath);
                return;
            }

            List<string> repositories = RepositoryBasePath.GetRepositoryPathsFromBasePath(
                fullBasepath);

            if (repositories.Count == 0)
            {
                Console.Write("No repository found on '{0}'", fullBasepath);
                return;
            }

            foreach (string repBasePath in repositories)
            {
                ValidateRevisionsOnRepository(repBasePath);
            }
        }

        /// <summary>
        /// A directory entry in trees.dat is an Int32 child count followed by 11-byte child rows.
        /// Name offsets point into names.dat; xlink children point into xlinks.dat.
        /// </summary>
        internal static unsafe void PrintDirChildren(string repBasePath, int dirRevId)
        {
            repBasePath = Path.GetFullPath(repBasePath);
            // The lookup opens and closes trees.idx by itself, so the index is not held open while
            // the children are printed.
            long offset = GetDirectoryRevisionOffset(repBasePath, dirRevId);

            // xlinks.dat and names.dat are read through seekable binary readers because each child
            // needs a jump to an absolute offset, while trees.dat is read through a mapped
            // pointer.
            LockedStorageFile dataFile = LockedStorageFile.Build(
                Path.Combine(repBasePath, "trees", "xlinks.dat"),
                1,
                SilentActiveAlertTopic.Instance);

            long storageLength;
            PlasticBinaryReader dataReader = dataFile.AcquireBinaryReader(out storageLength);

            try
            {
                LockedStorageFile namesFile = LockedStorageFile.Build(
                    Path.Combine(repBasePath, "trees", "names.dat"),
                    1,
                    SilentActiveAlertTopic.Instance);

                long namesStorageLength;
                PlasticBinaryReader namesDataReader =
                    namesFile.AcquireBinaryReader(out namesStorageLength);

                try
                {
                    IMemoryMappedStorageFile treeDataFile = OpenTreeDataFile(repBasePath);
                    try
                    {
                        long bytesLength;
                        byte* bytesPointer = treeDataFile.AcquireReadPointer(out bytesLength);
                        try
                        {
                            // A directory revision not in the index (-1) and offsets at or past
                            // the mapped length are reported instead of being read.
                            if (offset < 0 || offset >= bytesLength)
                            {
                                Console.WriteLine($"Dir {dirRevId} offset {offset} is not valid");
                                return;
                            }

                            long currentOffset = offset;
                            // The first 4 bytes at the directory's offset hold the child count,
                            // and the rows follow with no gap. For example, offset 500 with 3
                            // children puts the rows at 504, 515 and 526.
                            int childrenCount = *(int*)(bytesPointer + offset);
                            currentOffset += 4;
                            for (int i = 0; i < childrenCount; i++)
                            {
                                // The row is copied straight out of mapped memory, so
                                // ChildItemRow's layout must match the 11-byte on-disk row that
                                // the stride below assumes.
                                ChildItemRow child = *(ChildItemRow*)(bytesPointer + currentOffset);
                                currentOffset += 11;

                                // For xlinks, RevisionId holds an offset into xlinks.dat rather
                                // than a revision id, so -1 is printed as the revision.
                                if (child.ChildType == ChildType.Xlink)
                                {
                                    Xlink xLink = ReadXlink(child.RevisionId, dataReader);

                                    // If the xlink marks its repository or server as relative, or
                                    // has no RepSpec, "[relative]" is printed in place of that
                                    // name or server.
                                    Console.WriteLine(
                                        "Child " +
                                        $"type:{child.ChildType,-10} " +
                                        $"fsprotection:{child.FSProtection,-5} " +
                                        $"rev:{-1,-10} " +
                                        $"name:{ReadName(child.NameOffset, namesDataReader)} " +
                                        $"target:cs:{xLink.ChangesetGuid}@{(
                                            xLink.RelativeRepository ||
                                            xLink.RepSpec == null ?
                                            "[relative]" :
                                            xLink.RepSpec.Name)}@{(
                                                xLink.RelativeServer || 
                                                xLink.RepSpec == null ?
                                                "[relative]" :
                                                xLink.RepSpec.Server)}");
                                    // Skipping the generic print below keeps each xlink child to a
                                    // single output line.
                                    continue;
                                }

                                Console.WriteLine(
                                    "Child " +
                                    $"type:{child.ChildType,-10} " +
                                    $"fsprotection:{child.FSProtection,-5} " +
                                    $"rev:{child.RevisionId,-10} " +
                                    $"name:{ReadName(child.NameOffset, namesDataReader)}");
                            }
                        }
                        finally
                        {
                            // Resources are released in reverse order of acquisition: read
                            // pointer, tree data file, names reader, xlinks reader.
                            treeDataFile.ReleaseReadPointer();
                        }
                    }
                    finally
                    {
                        // Close runs even when AcquireReadPointer throws, because the pointer is
                        // acquired inside this outer try.
                        treeDataFile.Close();
                    }
                }
                finally
                {
                    namesFile.ReleaseReader(namesDataReader);
                }
            }
            finally
            {
                dataFile.ReleaseReader(dataReader);
            }
        }

        /// <summary>
        /// The data file is built with -1 as the third argument and the index file with 12, which
        /// equals the row stride used by the index scans below.
        /// </summary>
        internal static IMemoryMappedStorageFile OpenTreeDataFile(string repBasePath)
        {
            return MemoryMappedStorageFile.Build(
                Path.Combine(repBasePath, "trees", "trees.dat"),
                1,
                -1,
                JetMode.Standard,
                null,
                null,
                SilentActiveAlertTopic.Instance);
        }

        internal static IMemoryMappedStorageFile OpenTreeIndexFile(string repBasePath)
        {
            return MemoryMappedStorageFile.Build(
                Path.Combine(repBasePath, "trees", "trees.idx"),
                1,
                12,
                JetMode.Standard,
                null,
                null,
                SilentActiveAlertTopic.Instance);
        }

        /// <summary>
        /// Linear scan from the 10-byte header in 12-byte steps; returns the first matching row's
        /// offset, or -1 when the id is absent.
        /// </summary>
        internal static unsafe long GetDirectoryRevisionOffset(
            string repBasePath, int dirRevId)
        {
            IMemoryMappedStorageFile treeIndexFile = OpenTreeIndexFile(repBasePath);
            try
            {
                long storageLength;
                byte* bytesPointer = treeIndexFile.AcquireReadPointer(out storageLength);
                try
                {
                    // Index rows start after the 10-byte header, so the third row (i = 34) sits at
                    // 10 + 2 * 12.
                    for (long i = 10;
                        i < storageLength;
                        i+= 12)
                    {
                        IdOffsetIndexRow row = *(IdOffsetIndexRow*)(bytesPointer + i);
                        if (row.Id == dirRevId)
                            return row.Offset;
                    }

                    // PrintDirChildren treats this -1 as an invalid offset and prints a message
                    // instead of reading.
                    return -1;
                }
                finally
                {
                    treeIndexFile.ReleaseReadPointer();
                }
            }
            finally
            {
                treeIndexFile.Close();
            }
        }

        /// <summary>
        /// Seeks to an absolute offset on every call, so the reader's previous position doesn't
        /// matter.
        /// </summary>
        static string ReadName(long offset, PlasticBinaryReader reader)
        {
            reader.Seek(offset, SeekOrigin.Begin);
            return reader.ReadString();
        }

        /// <summary>
        /// The offset comes from the child's RevisionId field. Like ReadName, it seeks to an
        /// absolute position, so calls can come in any order on the same reader.
        /// </summary>
        static Xlink ReadXlink(int offset, PlasticBinaryReader reader)
        {
            reader.Seek(offset, SeekOrigin.Begin);
            return SerializedObjectManager.DeserializeXlink(reader);
        }

        static void ValidateRevisionsOnRepository(string repBasePath)
        {
            // The datalayer writes the trees with the repository's first checkin.
            if (!File.Exists(Path.Combine(repBasePath, "trees", "trees.idx")))
                return;

            // These are the reference ids that each directory and child is checked against. They
            // are loaded once per repository.
            HashSet<int> revIds = Revision.LoadIndexedRevisionIds(repBasePath);

            // Index rows with id -1 have already been dropped from this list.
            List<IdOffsetIndexRow> childrenIndex = GetValidChildrenOffsets(repBasePath);

            ValidateChildrenRevisions(repBasePath, childrenIndex, revIds);
        }

        /// <summary>
        /// Directories whose own revision is missing and entries whose offset lies past the mapped
        /// data are skipped entirely. Xlink children are ignored because their RevisionId is not a
        /// revision id.
        /// </summary>
        static unsafe void ValidateChildrenRevisions(
            string repBasePath,
            List<IdOffsetIndexRow> childrenIndex,
            HashSet<int> existingRevIds)
        {
            int invalidDirChildrenRevsCount = 0;

            IMemoryMappedStorageFile treeDataFile = OpenTreeDataFile(repBasePath);
            try
            {
                long bytesLength;
                byte* bytesPointer = treeDataFile.AcquireReadPointer(out bytesLength);
                try
                {
                    // Each index entry is one directory revision, and its offset points at that
                    // directory's child count in trees.dat.
                    foreach (IdOffsetIndexRow entry in childrenIndex)
                    {
                        if (!existingRevIds.Contains(entry.Id))
                            continue;

                        if (entry.Offset >= bytesLength)
                            continue;

                        long currentOffset = entry.Offset;

                        // The layout is the same as in PrintDirChildren: an Int32 count followed
                        // by 11-byte child rows.
                        int childrenCount = *(int*)(bytesPointer + entry.Offset);
                        currentOffset += 4;
                        for (int i = 0; i < childrenCount; i++)
                        {
                            ChildItemRow child = *(ChildItemRow*)(bytesPointer + currentOffset);
                            currentOffset += 11;

                            if (child.ChildType == ChildType.Xlink)
                                continue;

                            // A missing child is counted and printed, but the scan goes on through
                            // the remaining children and directories.
                            if (!existingRevIds.Contains(child.RevisionId))
                            {
                                invalidDirChildrenRevsCount++;
                                Console.WriteLine(
                                    "Dir revId {0} contains a child pointing to missing " +
                                    "revision {1}", entry.Id, child.RevisionId);
                            }
                        }
                    }
                }

                finally
                {
                    treeDataFile.ReleaseReadPointer();
                }
            }
            finally
            {
                treeDataFile.Close();
            }

            // The second number counts every index entry passed in, including those skipped above.
            Console.WriteLine(
                $"{invalidDirChildrenRevsCount} missing revisions for {childrenIndex.Count} child entries");
        }

        /// <summary>
        /// Rows with Id -1 are left out; every other row is returned in file order.
        /// </summary>
        internal static unsafe List<IdOffsetIndexRow> GetValidChildrenOffsets(string repBasePath)
        {
            // This uses the same header and 12-byte stride as GetDirectoryRevisionOffset, but it
            // collects every row instead of stopping at the first match, so repeated ids are all
            // kept.
            IMemoryMappedStorageFile treeIndexFile = OpenTreeIndexFile(repBasePath);
            try
            {
                long storageLength;
                byte* bytesPointer = treeIndexFile.AcquireReadPointer(out storageLength);
                try
                {
                    List<IdOffsetIndexRow> validData = new List<IdOffsetIndexRow>();
                    for (long i = 10;
                        i < storageLength;
                        i+= 12)
                    {
                        IdOffsetIndexRow row = *(IdOffsetIndexRow*)(bytesPointer + i);
                        if (row.Id == -1)
                            continue;

                        validData.Add(row);
                    }

                    // Dereferencing the pointer copies each struct, so the returned rows stay
                    // usable after the pointer is released and the file is closed.
                    return validData;
                }
                finally
                {
                    treeIndexFile.ReleaseReadPointer();
                }
            }
            finally
            {
                treeIndexFile.Close();
            }
        }
    }
}
