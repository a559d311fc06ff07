/*
 * Scans one repository, or every repository under a base path, for GUIDs that appear in more than
 * one row. The scan covers the fixed-size rows of eleven object files, the variable-length move
 * realization records, and the non-fixed reference rows. All files of one repository feed a single
 * dictionary keyed by GUID, so a duplicate is found even when the two rows belong to different
 * object types. The first row seen for a GUID is kept, and each later row with that GUID is
 * printed next to it, along with its object type, id and byte offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Codice.CM.Common.Serialization;
using static Codice.CM.Server.SilentActiveAlertChannel;

using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetTool
{
    class DuplicatedGuid
    {
        /// <summary>
        /// A path that is itself a repository is scanned alone. Otherwise every repository found
        /// under it is scanned in turn, and nothing is scanned if none are found.
        /// </summary>
        internal static void Find(string basePath)
        {
            basePath = Path.GetFullPath(basePath);

            if (RepositoryBasePath.IsRepositoryPath(basePath))
            {
                FindOnRepository(basePath);
                return;
            }

            List<string> repositories = RepositoryBasePath.GetRepositoryPathsFromBasePath(basePath);
            if(repositories.Count == 0)
            {
                Console.Write("No repository found on '{0}'", basePath);
                return;
            }

            foreach(string repo in repositories)
            {
                FindOnRepository(repo);
            }
        }

        /// <summary>
        /// Each repository gets a new dictionary, so GUIDs are never compared across repositories.
        /// Any exception is printed and swallowed, which lets Find continue with the next
        /// repository.
        /// </summary>
        static void FindOnRepository(string repBasePath)
        {
            Console.WriteLine("Analyzing repository '{0}'...", repBasePath);

            try
            {
                Dictionary<Guid, GuidInfo> guids = new Dictionary<Guid, GuidInfo>();

                // The two numbers passed with each file are its expected file version and its row
                // size in bytes. The row size is the stride used to step from one row to the next.
                FindOnMemoryMappedFile(Path.Combine(repBasePath, "items", "items.dat"),
                    1, 33, ObjectType.Item, guids);
                FindOnMemoryMappedFile(Path.Combine(repBasePath, "revisions", "revisions.dat"),
                    3, 74, ObjectType.Revision, guids);
                FindOnMemoryMappedFile(Path.Combine(repBasePath, "changesets", "changesets.dat"),
                    1, 53, ObjectType.Changeset, guids);
                FindOnMemoryMappedFile(Path.Combine(repBasePath, "branches", "branches.dat"),
                    1, 52, ObjectType.Branch, guids);
                FindOnMemoryMappedFile(Path.Combine(repBasePath, "labels", "labels.dat"),
                    1, 48, ObjectType.Label, guids);
                FindOnMemoryMappedFile(Path.Combine(repBasePath, "links", "links.dat"),
                    1, 44, ObjectType.Link, guids);
                FindOnMemoryMappedFile(Path.Combine(repBasePath, "links", "linkrealizations.dat"),
                    1, 44, ObjectType.LinkRealization, guids);
                FindOnMemoryMappedFile(Path.Combine(repBasePath, "attributes", "attributes.dat"),
                    1, 44, ObjectType.Attribute, guids);
                FindOnMemoryMappedFile(Path.Combine(repBasePath, "attributes", "attributereals.dat"),
                    1, 52, ObjectType.AttributeRealization, guids);
                FindOnMemoryMappedFile(Path.Combine(repBasePath, "codereview", "reviews.dat"),
                    3, 61, ObjectType.Review, guids);
                FindOnMemoryMappedFile(Path.Combine(repBasePath, "codereview", "reviewcomments.dat"),
                    3, 69, ObjectType.ReviewComment, guids);

                FindOnMoveRealizations(repBasePath, guids);

                FindOnReferences(repBasePath, guids);

                // The count is the number of distinct GUIDs; duplicates are printed but never
                // added.
                Console.WriteLine("Checked {0} guids", guids.Count);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: {0}", e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Each row is assumed to begin with a 4-byte id followed by a 16-byte GUID. For items.dat,
        /// with its 33-byte rows, the rows start at offsets 10, 43, 76 and so on.
        /// </summary>
        static unsafe void FindOnMemoryMappedFile(string filePath, short version, int structSize, ObjectType type,
            Dictionary<Guid, GuidInfo> guids)
        {
            // The datalayer writes each file with its first row: one not written yet holds none.
            if (!File.Exists(filePath))
                return;

            IMemoryMappedStorageFile file = MemoryMappedStorageFile.Build(filePath, version, structSize,
                JetMode.Standard, null, null, SilentActiveAlertTopic.Instance);

            try
            {
                long filesize;
                byte* pBytes = file.AcquireReadPointer(out filesize);
                try
                {
                    // Skip the version and the file length
                    for (long offset = sizeof(Int16) + sizeof(Int64); offset < filesize; offset += structSize)
                    {
                        IdGuidRow rowIdGuid = Unsafe.Read<IdGuidRow>(
                            pBytes + offset);

                        // Rows with an id of -1 are skipped and take no part in the duplicate
                        // check.
                        if (rowIdGuid.Id == -1)
                            continue;

                        CheckGuid(new GuidInfo() { Id = rowIdGuid.Id, Guid = IdGuidRow.GetGuid(ref rowIdGuid), Offset = offset, Type = type },
                            guids);
                    }
                }
                finally
                {
                    file.ReleaseReadPointer();
                }
            }
            finally
            {
                file.Close();
            }
        }

        /// <summary>
        /// Records in this file have variable length, so it is read sequentially: 20 bytes of id
        /// and GUID, 24 more bytes, and then two strings.
        /// </summary>
        static unsafe void FindOnMoveRealizations(string repBasePath, Dictionary<Guid, GuidInfo> guids)
        {
            string filePath = Path.Combine(repBasePath, "items", "moverealizations.dat");

            // The datalayer writes each file with its first row: one not written yet holds none.
            if (!File.Exists(filePath))
                return;

            LockedStorageFile file = LockedStorageFile.Build(filePath, 1, SilentActiveAlertTopic.Instance);

            long filesize;
            PlasticBinaryReader r = file.AcquireBinaryReader(out filesize);
            try
            {
                while(r.Position < filesize)
                {
                    GuidInfo info = new GuidInfo();
                    // The offset is captured before any read, so it points at the start of the
                    // record.
                    info.Offset = r.Position;
                    info.Type = ObjectType.MoveRealization;

                    byte[] bytes = r.ReadBytes(20);
                    fixed (byte* pBytes = bytes)
                    {
                        IdGuidRow moveReal = Unsafe.Read<IdGuidRow>(
                            pBytes);

                        info.Id = moveReal.Id;
                        info.Guid = IdGuidRow.GetGuid(ref moveReal);
                    }
                    // The rest of the record is consumed before the -1 test below, so that
                    // skipping a record still leaves the reader at the start of the next one.
                    r.ReadBytes(24);
                    r.ReadString();
                    r.ReadString();

                    if (info.Id == -1)
                        continue;

                    CheckGuid(info, guids);
                }
            }
            finally
            {
                file.ReleaseReader(r);
            }
        }

        static unsafe void FindOnReferences(string repBasePath, Dictionary<Guid, GuidInfo> guids)
        {
            string filePath = Path.Combine(repBasePath, "replica", "references.dat");
            // The datalayer writes each file with its first row: one not written yet holds none.
            if (!File.Exists(filePath))
                return;

            // Reference rows are 21 bytes wide and use file version 1.
            IMemoryMappedStorageFile file = MemoryMappedStorageFile.Build(filePath, 1, 21,
                JetMode.Standard, null, null, SilentActiveAlertTopic.Instance);

            try
            {
                long filesize;
                byte* pBytes = file.AcquireReadPointer(out filesize);
                try
                {
                    // Skip the version and the file length
                    for (long offset = sizeof(Int16) + sizeof(Int64); offset < filesize; offset += 21)
                    {
                        ReferenceRow reference = Unsafe.Read<ReferenceRow>(
                            pBytes + offset);

                        // Rows flagged IsFixed are excluded from the duplicate check.
                        if (reference.IsFixed)
                            continue;

                        // Re-reads the start of the same row as an id and GUID pair, so a
                        // reference row begins with those 20 bytes.
                        IdGuidRow rowIdGuid = Unsafe.Read<IdGuidRow>(
                            pBytes + offset);

                        if (rowIdGuid.Id == -1)
                            continue;

                        CheckGuid(new GuidInfo()
                        {
                            Id = -rowIdGuid.Id,
                            Guid = IdGuidRow.GetGuid(ref rowIdGuid),
                            Offset = offset,
                            Type = ObjectType.Reference,
                        }, guids);
                    }
                }
                finally
                {
                    file.ReleaseReadPointer();
                }
            }
            finally
            {
                file.Close();
            }
        }

        /// <summary>
        /// Only the first entry for a GUID is stored. With three rows sharing one GUID, two lines
        /// are printed, and each pairs the first row with one of the later rows.
        /// </summary>
        static void CheckGuid(GuidInfo info, Dictionary<Guid, GuidInfo> guids)
        {
            if (!guids.TryGetValue(info.Guid, out GuidInfo existing))
            {
                guids.Add(info.Guid, info);
                return;
            }

            Console.WriteLine(
                "Duplicated guid '{0}' {1} Id:{2} at offset {3} & {4} Id:{5} at offset {6}",
                existing.Guid, existing.Type, existing.Id, existing.Offset,
                info.Type, info.Id, info.Offset);
        }

        /// <summary>
        /// Pack = 1 keeps the layout at exactly 20 bytes, a 4-byte Id followed by 16 GUID bytes,
        /// with no padding. This matches the 20-byte read in FindOnMoveRealizations.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal unsafe struct IdGuidRow
        {
            internal Int32 Id;
            internal fixed byte Guid[16];

            internal static unsafe Guid GetGuid(ref IdGuidRow guidid)
            {
                // The fixed statement pins the inline buffer so that its address can be passed on.
                fixed (byte* p = guidid.Guid)
                    return ReadGuid.FromRowField(p);
            }
        }

        enum ObjectType : byte
        {
            Item,
            Revision,
            Changeset,
            Branch,
            Label,
            Link,
            LinkRealization,
            Attribute,
            AttributeRealization,
            Review,
            ReviewComment,
            MoveRealization,
            Reference
        };

        struct GuidInfo
        {
            internal int Id;
            internal Guid Guid;
            internal ObjectType Type;
            /// <summary>
            /// Byte offset of the row within its data file, which is reported so the row can be
            /// located.
            /// </summary>
            internal long Offset;
        };
    }
}
