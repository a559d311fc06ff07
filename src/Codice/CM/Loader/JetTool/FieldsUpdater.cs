/*
 * Patches single fields in place inside the fixed-size rows of datalayer files: changeset rows of
 * 53 bytes, branch rows of 52 bytes, revision rows of 74 bytes, and the 11-byte child rows of a
 * tree directory record. Except for EditObjectId, every method skips the 10-byte header and scans
 * the rows until it finds a matching id, then overwrites one field at a fixed offset within that
 * row. Some methods go through a FileStream with a BinaryReader and BinaryWriter; others write
 * through the edit pointer of an IMemoryMappedStorageFile. Only the first matching row is changed,
 * except in EditRevisionSize, which rewrites every qualifying row.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

using static Codice.CM.Server.SilentActiveAlertChannel;

using DatalayerFs;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Tree;

namespace Codice.CM.Loader.JetTool
{
    class FieldsUpdater
    {
        /// <summary>
        /// Finds the first changeset row whose Int32 at +36 equals csetId and writes newBrId at
        /// +40. The second row, for example, starts at 63, so its id is at 99 and its branch at
        /// 103.
        /// </summary>
        internal static void EditChangesetBranch(string file, int csetId, int newBrId)
        {
            FileStream fs = new FileStream(file, FileMode.Open);
            try
            {
                long offset = -1;
                long start = 0;
                // Passing leaveOpen true keeps fs usable after the reader is disposed, so the
                // writer below can reuse it. The finally block closes it.
                using (BinaryReader br = new BinaryReader(fs, Encoding.UTF8, true))
                {
                    br.ReadInt16();
                    long end = br.ReadInt64();

                    start = br.BaseStream.Position;
                    // Loops until the end offset stored in the header, not until the file's
                    // physical length.
                    for (; start < end; start += 53)
                    {
                        br.BaseStream.Position = start + 36;
                        int cs = br.ReadInt32();
                        if (cs == csetId)
                        {
                            offset = start;
                            break;
                        }
                    }
                }

                if (offset == -1)
                {
                    Console.WriteLine("changeset id {0} wasn't found", csetId);
                    return;
                }

                using (BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8, true))
                {
                    bw.BaseStream.Position = offset + 40;
                    bw.Write(newBrId);
                }

                Console.WriteLine("Changeset branch updated (cs:{0}, br:{1}, offset:{2}", csetId, newBrId, offset);
            }
            finally
            {
                fs.Close();
            }
        }

        /// <summary>
        /// Matches on the ChangesetId field and writes the new root revision at +44 of the row.
        /// This is the same layout as above: changeset id at +36, branch at +40, root revision at
        /// +44.
        /// </summary>
        internal static unsafe void UpdateChangesetRootRevision(string filePath, int csetId, int newRootRevId)
        {
            IMemoryMappedStorageFile changesetFile = MemoryMappedStorageFile.Build(filePath, 1,
                53, JetMode.Standard, null, null, SilentActiveAlertTopic.Instance);

            try
            {
                long filesize;
                byte* pBytes = changesetFile.AcquireEditPointer(out filesize);
                try
                {
                    for (long offset = sizeof(Int16) + sizeof(Int64); offset < filesize; offset += 53)
                    {
                        ChangesetRow cset = Unsafe.Read<ChangesetRow>(
                            pBytes + offset);

                        // Unsafe.Read copies the row, so the RootRevId printed below is the value
                        // from before the write.
                        if (cset.ChangesetId != csetId)
                            continue;

                        // The write goes straight through the edit pointer into the mapped file,
                        // with no stream involved.
                        int* idAddress = (Int32*)((pBytes + offset) + 44);
                        *idAddress = newRootRevId;

                        Console.WriteLine(
                            "Updated changeset {0} root revision from {1} to {2}.",
                            csetId, cset.RootRevId, newRootRevId);
                        return;
                    }

                    Console.WriteLine("Changeset {0} cannot be  found.", csetId);
                }
                finally
                {
                    changesetFile.ReleaseEditPointer();
                }
            }
            finally
            {
                changesetFile.Close();
            }
        }

        /// <summary>
        /// Matches the object id in the first 4 bytes of each 53-byte row and writes newCsId at
        /// +36, the field that EditChangesetBranch searches on.
        /// </summary>
        internal static void UpdateChangesetIdByObjId(string file, int objId, int newCsId)
        {
            FileStream fs = new FileStream(file, FileMode.Open);
            try
            {
                long offset = -1;
                long start = -1;
                using (BinaryReader br = new BinaryReader(fs, Encoding.UTF8, true))
                {
                    br.ReadInt16();
                    long end = br.ReadInt64();

                    start = br.BaseStream.Position;
                    while (start < end)
                    {
                        br.BaseStream.Position = start;
                        int obj = br.ReadInt32();
                        if (obj == objId)
                        {
                            offset = start;
                            break;
                        }
                        start += 53;
                    }
                }

                if (offset == -1)
                {
                    Console.WriteLine("changeset objectId {0} wasn't found", objId);
                    return;
                }

                using (BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8, true))
                {
                    // start still equals offset here, because the loop broke as soon as it
                    // matched.
                    bw.BaseStream.Position = start + 36;
                    bw.Write(newCsId);
                }

                Console.WriteLine("Update changesetid for objectId {0} to {1}",
                    objId, newCsId, offset);
            }
            finally
            {
                fs.Close();
            }
        }

        /// <summary>
        /// Replaces one child's revision id inside a directory revision's record in the tree data
        /// file. The record is an Int32 child count followed by 11-byte child rows, and the
        /// revision id occupies the first 4 bytes of each row.
        /// </summary>
        internal static unsafe void UpdateChildRevision(string repoBasePath, int dirRevId, int oldChildRevId, int newChildRevId)
        {
            repoBasePath = Path.GetFullPath(repoBasePath);

            long offsetDirRev = Tree.GetDirectoryRevisionOffset(repoBasePath, dirRevId);
            // A negative offset means the directory revision was not found.
            if(offsetDirRev < 0)
            {
                Console.WriteLine("Dir revision {0} cannot be found", dirRevId);
                return;
            }

            IMemoryMappedStorageFile treeFile = Tree.OpenTreeDataFile(repoBasePath);

            try
            {
                long filesize;
                byte* pBytes = treeFile.AcquireEditPointer(out filesize);
                try
                {
                    if(offsetDirRev > filesize)
                    {
                        Console.WriteLine("Dir revision {0} offset {1} is not valid", dirRevId, offsetDirRev);
                        return;
                    }

                    long revOffset = offsetDirRev;

                    int numItems = Unsafe.Read<Int32>(pBytes + offsetDirRev);
                    revOffset += 4;

                    for (int i = 0; i < numItems; i++)
                    {
                        ChildItemRow item = Unsafe.Read<ChildItemRow>(
                            pBytes + revOffset);

                        // Xlink children are never rewritten, even when their RevisionId matches
                        // oldChildRevId.
                        if (item.ChildType == ChildType.Xlink ||
                            item.RevisionId != oldChildRevId)
                        {
                            revOffset += 11;
                            continue;
                        }

                        // Writes to the start of the child row, where the revision id is stored.
                        // Only the first match is changed.
                        Int32* pItemRevId = (Int32*)(pBytes + revOffset);
                        *pItemRevId = newChildRevId;
                        Console.WriteLine("The child revision {0} was updated to {1} at directory {2}",
                            oldChildRevId, newChildRevId, dirRevId);
                        return;
                    }

                    Console.WriteLine("The child revision {0} cannot be find on dir {1}",
                        oldChildRevId, dirRevId);
                }
                finally
                {
                    treeFile.ReleaseEditPointer();
                }
            }
            finally
            {
                treeFile.Close();
            }
        }

        /// <summary>
        /// Finds the row by object Id at +0 and writes the new parent at +48. The old parent comes
        /// from the copied row, so it shows the value from before the write.
        /// </summary>
        internal static unsafe void UpdateChangesetParentIdByObjId(string filePath, int objId, int newParentId)
        {
            IMemoryMappedStorageFile changesetFile = MemoryMappedStorageFile.Build(filePath, 1,
                53, JetMode.Standard, null, null, SilentActiveAlertTopic.Instance);

            try
            {
                long filesize;
                byte* pBytes = changesetFile.AcquireEditPointer(out filesize);
                try
                {
                    for (long offset = sizeof(Int16) + sizeof(Int64); offset < filesize; offset += 53)
                    {
                        ChangesetRow cset = Unsafe.Read<ChangesetRow>(
                            pBytes + offset);

                        if (cset.Id != objId)
                            continue;

                        int* idAddress = (Int32*)((pBytes + offset) + 48);
                        *idAddress = newParentId;

                        Console.WriteLine(
                            "The parent of the changeset with object Id {0} has been changed from {1} to {2}.",
                            objId, cset.ParentId, newParentId);
                        return;
                    }

                    Console.WriteLine("No changeset with object Id {0} has been found.", objId);
                }
                finally
                {
                    changesetFile.ReleaseEditPointer();
                }
            }
            finally
            {
                changesetFile.Close();
            }
        }

        /// <summary>
        /// Branch rows are 52 bytes wide, with the branch id at +0 and the head changeset at +48.
        /// The first branch row found with brId is the one changed.
        /// </summary>
        internal static void EditBranchHead(string file, int brId, int newHeadCset)
        {
            FileStream fs = new FileStream(file, FileMode.Open);
            try
            {
                long offset = -1;
                long start = 0;
                using (BinaryReader br = new BinaryReader(fs, Encoding.UTF8, true))
                {
                    br.ReadInt16();
                    long end = br.ReadInt64();

                    start = br.BaseStream.Position;
                    for (; start < end; start += 52)
                    {
                        br.BaseStream.Position = start;
                        int br_id = br.ReadInt32();
                        if (br_id == brId)
                        {
                            offset = start;
                            break;
                        }
                    }
                }

                if (offset == -1)
                {
                    Console.WriteLine("branch id {0} wasn't found", brId);
                    return;
                }

                using (BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8, true))
                {
                    bw.BaseStream.Position = offset + 48;
                    bw.Write(newHeadCset);
                }

                Console.WriteLine("Branch head updated (br:{0}, cs:{1}, offset:{2}", brId, newHeadCset, offset);
            }
            finally
            {
                fs.Close();
            }
        }

        /// <summary>
        /// Sets newSize on every 74-byte revision row whose type byte, at +32, is 1 or 2. The size
        /// is the Int64 at +33, so for the first row the type is at 42 and the size at 43.
        /// </summary>
        internal static void EditRevisionSize(string file, long newSize)
        {
            FileStream fs = new FileStream(file, FileMode.Open);
            try
            {
                using (BinaryReader br = new BinaryReader(fs, Encoding.UTF8, true))
                {
                    int start = 2;
                    br.BaseStream.Position = start;
                    long end = br.ReadInt64();
                    start += 8;

                    while (start < end)
                    {
                        br.BaseStream.Position = start + 33;
                        // The size is read before the type is checked, so that the old value can
                        // be printed next to the new one.
                        long originalSize = br.ReadInt64();

                        br.BaseStream.Position = start + 32;
                        byte type = br.ReadByte();
                        if (type != 1 && type != 2)
                        {
                            start += 74;
                            continue;
                        }

                        // The writer shares fs with leaveOpen true, so the reader stays usable
                        // afterwards and can read back the written value at the same position.
                        using (BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8, true))
                        {
                            bw.BaseStream.Position = start + 33;
                            bw.Write(newSize);
                        }

                        // confirm writing
                        br.BaseStream.Position = start + 33;
                        long cur = br.ReadInt64();
                        Console.WriteLine("revision with original size {0} updated to {1}", originalSize, cur);

                        start += 74;
                    }
                }
            }
            finally
            {
                fs.Close();
            }
        }

        /// <summary>
        /// Overwrites the Int32 at an absolute file offset given by the caller, with no header or
        /// row-boundary checks, and prints the value it replaced.
        /// </summary>
        internal static void EditObjectId(string file, int newId, long offset)
        {
            FileStream fs = new FileStream(file, FileMode.Open);
            try
            {
                int oldId;
                using (BinaryReader br = new BinaryReader(fs, Encoding.UTF8, true))
                {
                    br.BaseStream.Position = offset;
                    oldId = br.ReadInt32();
                }

                using (BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8, true))
                {
                    bw.BaseStream.Position = offset;
                    bw.Write(newId);
                }

                Console.WriteLine(
                    "Object id updated (old:{0}, new:{1}, offset:{2} at {3})",
                    oldId, newId, offset, file);
            }
            finally
            {
                fs.Close();
            }
        }
    }
}
