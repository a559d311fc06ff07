/*
 * Reads a repository's security data files (acls.dat, seids.dat and aclentries.dat under its
 * "security" folder) straight from their memory-mapped bytes and prints one line per acl entry.
 * PrintAclEntries handles either one repository or every repository found under a base path.
 * CleanAclEntriesForRepo also drops duplicate entries and entries whose acl or seid id is absent
 * from the other two files, then writes the survivors to a separate .clean file. Both paths build
 * the set of acl ids and the seid dictionary first, because the entry filter and the printer look
 * up every entry in them. The row readers cast raw bytes to AclRow and AclEntryRow structs, so the
 * loop steps must equal those struct sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetTool
{
    internal static class Acl
    {
        /// <summary>
        /// Resolves basePath to a full path, then treats it either as one repository or as a folder
        /// holding repositories. An error in one repository is caught inside
        /// PrintAclEntriesForRepo, so the remaining repositories still print.
        /// </summary>
        internal static void PrintAclEntries(string basePath)
        {
            string path = Path.GetFullPath(basePath);

            if (RepositoryBasePath.IsRepositoryPath(path))
            {
                PrintAclEntriesForRepo(path);
                return;
            }

            // Reached only when the path itself is not a repository.
            List<string> repoPaths = RepositoryBasePath.GetRepositoryPathsFromBasePath(path);

            if (repoPaths.Count == 0)
            {
                Console.Write("No repository found on '{0}'", path);
                return;
            }

            foreach (string repoPath in repoPaths)
            {
                PrintAclEntriesForRepo(repoPath);
            }
        }

        /// <summary>
        /// Writes only to aclentries.dat.clean next to the source; aclentries.dat is read but not
        /// rewritten here. There is no try/catch, so an exception from opening or reading any of
        /// the three files reaches the caller.
        /// </summary>
        internal static void CleanAclEntriesForRepo(string repoPath)
        {
            string checkpointSubFolder = GetSecurityFilePath(repoPath, FILENAME_ACLS);
            IMemoryMappedStorageFile aclsFile = MemoryMappedStorageFile.Build(
                checkpointSubFolder,
                DATALAYER_FS_VERSION,
                SIZEOF_ACLSROW,
                JetMode.Standard,
                null,
                null,
                Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

            List<AclRow> acls = ReadAcls(aclsFile);
            // Ids of every row in acls.dat; an entry whose AclId is not in this set is dropped
            // below.
            var validAclIds = new HashSet<int>();

            foreach (AclRow row in acls)
            {
                validAclIds.Add(row.Id);
            }

            string seidsPath = GetSecurityFilePath(repoPath, FILENAME_SEIDS);

            var seidsFile = LockedStorageFile.Build(
                seidsPath,
                DATALAYER_FS_VERSION,
                Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

            List<SeidRow> seids = Seid.ReadSeids(seidsFile);
            // Keyed by seid id. Dictionary.Add throws ArgumentException if seids.dat holds the
            // same id twice.
            var seidCache = new Dictionary<int, SeidRow>();

            foreach (SeidRow row in seids)
            {
                seidCache.Add(row.Id, row);
            }

            string aclEntriesPath = GetSecurityFilePath(repoPath, FILENAME_ACLENTRIES);

            // The datalayer writes the file with the repository's first acl entry.
            if (!File.Exists(aclEntriesPath))
            {
                Console.WriteLine("No acl entries were clean.");
                return;
            }

            DatalayerFs.IMemoryMappedStorageFile aclEntriesFile = MemoryMappedStorageFile.Build(
                aclEntriesPath,
                DATALAYER_FS_VERSION,
                SIZEOF_ACLENTRYROW,
                JetMode.Standard,
                null,
                null,
                Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

            var aclEntries = ReadAclEntries(aclEntriesFile);
            // Deduplication runs before the dangling-id filter, so each remaining row is checked
            // once.
            List<AclEntryRow> removedDuplicated = CleanDuplicatedAclEntries(aclEntries);

            // Walks backwards so RemoveAt only shifts items already visited and no entry is
            // skipped.
            for (int i = removedDuplicated.Count - 1; i >= 0; i--)
            {
                if (!validAclIds.Contains(removedDuplicated[i].AclId)
                || !seidCache.ContainsKey(removedDuplicated[i].SeidId))
                {
                    removedDuplicated.RemoveAt(i);
                }
            }

            // Compares against the count before deduplication, so this catches both removed
            // duplicates and removed dangling entries. Example: 10 entries read, 2 duplicates and
            // 1 with an unknown SeidId leave 7, and the message below reports 3 cleaned.
            if (aclEntries.Count == removedDuplicated.Count)
            {
                Console.WriteLine("No acl entries were clean.");
                return;
            }

            var aclEntriesCleanPath = GetSecurityFilePath(repoPath, FILENAME_ACLENTRIES_CLEAN);
            // Creates the clean file first, then opens it with the same row size as the source so
            // the rows can be appended.
            MemoryMappedStorageFile.Create(aclEntriesCleanPath, DATALAYER_FS_VERSION);

            DatalayerFs.IMemoryMappedStorageFile aclEntriesCleanFile = MemoryMappedStorageFile.Build(
                aclEntriesCleanPath,
                DATALAYER_FS_VERSION,
                SIZEOF_ACLENTRYROW,
                JetMode.Standard,
                null,
                null,
                Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

            Console.WriteLine(
                "{0} acl entries were cleaned. Re-writting the valid acl entries in file {1}",
                aclEntries.Count - removedDuplicated.Count,
                aclEntriesCleanPath);

            WriteAclEntries(removedDuplicated, aclEntriesCleanFile);

            // Re-reads the clean file so the printed list shows what landed on disk rather than
            // the in-memory list.
            var cleanedAclEntries = ReadAclEntries(aclEntriesCleanFile);

            PrintAclEntries(cleanedAclEntries, validAclIds, seidCache);
        }

        /// <summary>
        /// Same acl and seid loading as CleanAclEntriesForRepo but read-only. Any exception,
        /// including an entry whose SeidId is missing from seids.dat when printing, is written to
        /// the console instead of propagating.
        /// </summary>
        static void PrintAclEntriesForRepo(string repoPath)
        {
            Console.WriteLine("Acl entries for repository '{0}'...", repoPath);

            try
            {
                string checkpointSubFolder = GetSecurityFilePath(repoPath, FILENAME_ACLS);
                IMemoryMappedStorageFile aclsFile = MemoryMappedStorageFile.Build(
                    checkpointSubFolder,
                    DATALAYER_FS_VERSION,
                    SIZEOF_ACLSROW,
                    JetMode.Standard,
                    null,
                    null,
                    Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                List<AclRow> acls = ReadAcls(aclsFile);
                var validAclIds = new HashSet<int>();
                foreach (AclRow row in acls)
                {
                    validAclIds.Add(row.Id);
                }

                string seidsPath = GetSecurityFilePath(repoPath, FILENAME_SEIDS);

                var seidsFile = LockedStorageFile.Build(
                    seidsPath,
                    DATALAYER_FS_VERSION,
                    Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                List<SeidRow> seids = Seid.ReadSeids(seidsFile);
                var seidCache = new Dictionary<int, SeidRow>();

                foreach (SeidRow row in seids)
                {
                    seidCache.Add(row.Id, row);
                }

                string aclEntriesPath = GetSecurityFilePath(repoPath, FILENAME_ACLENTRIES);

                // No entries file means nothing to print; only the header line above has been
                // written.
                if (!File.Exists(aclEntriesPath))
                    return;

                DatalayerFs.IMemoryMappedStorageFile aclEntriesFile = MemoryMappedStorageFile.Build(
                    aclEntriesPath,
                    DATALAYER_FS_VERSION,
                    SIZEOF_ACLENTRYROW,
                    JetMode.Standard,
                    null,
                    null,
                    Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                List<AclEntryRow> aclEntries = ReadAclEntries(aclEntriesFile);
                PrintAclEntries(aclEntries, validAclIds, seidCache);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: {0}", ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Casts the mapped bytes to 8-byte AclRow values starting at offset 10; a 26-byte file
        /// yields rows at offsets 10 and 18. The read pointer is released in finally even if a read
        /// throws.
        /// </summary>
        static unsafe List<AclRow> ReadAcls(DatalayerFs.IMemoryMappedStorageFile file)
        {
            long fileSize;
            byte* p = file.AcquireReadPointer(out fileSize);

            try
            {
                List<AclRow> aclRows = new List<AclRow>();

                for (int offset = 10; offset < fileSize; offset += 8) // sizeOf(AclRow) = 8
                {
                    AclRow aclRow = *(AclRow*)(p + offset);
                    aclRows.Add(aclRow);
                }

                return aclRows;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Same scan as ReadAcls with 28-byte steps. Rows whose Id is -1 are skipped, so the
        /// returned count can be lower than the number of slots in the file.
        /// </summary>
        static unsafe List<AclEntryRow> ReadAclEntries(DatalayerFs.IMemoryMappedStorageFile file)
        {
            long fileSize;
            byte* p = file.AcquireReadPointer(out fileSize);

            try
            {
                List<AclEntryRow> aclEntries = new List<AclEntryRow>();

                for (int offset = 10; offset < fileSize; offset += 28) // sizeOf(AclEntryRow) = 28
                {
                    AclEntryRow aclEntryRow = *(AclEntryRow*)(p + offset);

                    if (aclEntryRow.Id != -1)
                    {
                        aclEntries.Add(aclEntryRow);
                    }
                }

                return aclEntries;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Reserves room for all rows in one append (3 entries reserve 84 bytes), copies them back
        /// to back starting at fileOffset, and releases with the same byte count.
        /// </summary>
        static unsafe void WriteAclEntries(List<AclEntryRow> aclEntries, IMemoryMappedStorageFile file)
        {
            long aclEntryTotal = aclEntries.Count * 28; //sizeOf(AclEntryRow) = 28
            long fileOffset;
            byte* p = file.AcquireAppendPointer(aclEntryTotal, out fileOffset);

            try
            {
                AclEntryRow* pAclEntryRow = (AclEntryRow*)(p + fileOffset);

                for (int i = 0; i < aclEntries.Count; i++)
                {
                    *pAclEntryRow = aclEntries[i];
                    pAclEntryRow++;
                }
            }
            finally
            {
                file.ReleaseAppendPointer(aclEntryTotal);
            }
        }

        /// <summary>
        /// Columns are AclId, the seid's Data, the four permission values, and a MISSING ACL marker
        /// when AclId is not in aclCache. seidCache[row.SeidId] throws KeyNotFoundException for an
        /// unknown seid; CleanAclEntriesForRepo filters such rows out before printing,
        /// PrintAclEntriesForRepo does not.
        /// </summary>
        static void PrintAclEntries(List<AclEntryRow> aclEntries, HashSet<int> aclCache, Dictionary<int, SeidRow> seidCache)
        {
            foreach (AclEntryRow row in aclEntries)
            {
                string line = "{0, 8} {1, -10} {2, 6} {3, 6} {4, 6} {5, 6} {6}";
                Console.WriteLine(
                    line,
                    row.AclId,
                    seidCache[row.SeidId].Data,
                    row.Granted,
                    row.OverrideGranted,
                    row.Denied,
                    row.OverrideDenied,
                    aclCache.Contains(row.AclId) ? string.Empty : string.Format("(MISSING ACL:{0})", row.AclId));
            }
        }

        static string GetSecurityFilePath(string repoPath, string filename)
        {
            return System.IO.Path.Combine(repoPath, "security", filename);
        }

        /// <summary>
        /// Rows count as duplicates when all fields compared by AclEntryEqualityComparer match. The
        /// row Id is not compared, so rows that differ only in Id collapse into one.
        /// </summary>
        static List<AclEntryRow> CleanDuplicatedAclEntries(List<AclEntryRow> entries)
        {
            return entries.Distinct(new AclEntryEqualityComparer()).ToList();
        }

        class AclEntryEqualityComparer : IEqualityComparer<AclEntryRow>
        {
            bool IEqualityComparer<AclEntryRow>.Equals(AclEntryRow x, AclEntryRow y)
            {
                return (x.AclId == y.AclId)
                    && (x.SeidId == y.SeidId)
                    && (x.Granted == y.Granted)
                    && (x.OverrideGranted == y.OverrideGranted)
                    && (x.Denied == y.Denied)
                    && (x.OverrideDenied == y.OverrideDenied);
            }

            /// <summary>
            /// Hashing on AclId alone stays consistent with Equals, because equal rows always share
            /// AclId. Rows with the same AclId but different permissions share a bucket and are
            /// told apart by Equals.
            /// </summary>
            int IEqualityComparer<AclEntryRow>.GetHashCode(AclEntryRow obj)
            {
                return obj.AclId;
            }
        }

        /// <summary>
        /// The row sizes must equal the struct layouts read and written through pointers above.
        /// </summary>
        const int DATALAYER_FS_VERSION = 1;
        const int SIZEOF_ACLENTRYROW = 28;
        const int SIZEOF_ACLSROW = 8;

        const string FILENAME_ACLS = "acls.dat";
        const string FILENAME_SEIDS = "seids.dat";
        const string FILENAME_ACLENTRIES = "aclentries.dat";
        const string FILENAME_ACLENTRIES_CLEAN = "aclentries.dat.clean";
    }
}
