/*
 * Defines the format upgrades for the repositories file, in the order given by Upgrades.
 * FromVersion1To2 streams variable-length rows through UpgradeLockedStorageFile and inserts a type
 * byte into each row. FromVersion2To3 changes the format more deeply. It reads the live
 * repositories file, and the sibling deleted repositories file if present, into a single
 * memory-mapped file of fixed 50-byte rows. Names move into a new names file and are referenced by
 * offset, and deleted rows are marked by a state byte and keep their delete timestamp. Both passes
 * share one name-offset cache, and the swap of files happens only after both passes succeed.
 */
namespace DatalayerFs.Upgrades
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;

    using Codice.CM.Common;
    using Codice.CM.Common.Serialization;
    using Codice.CM.Server;
    using Codice.LogWrapper;

    using DatalayerFs.Serializers;
    using DatalayerFs.Utils.Helpers;

    public static class UpgradeRepositoriesFile
    {
        /// <summary>
        /// The steps are listed in ascending order, with each step's TargetVersion equal to the
        /// next step's BaseVersion (1→2, then 2→3).
        /// </summary>
        public static readonly List<UpgradeFile.IUpgradeVersion> Upgrades =
            new List<UpgradeFile.IUpgradeVersion>
            {
                new FromVersion1To2(),
                new FromVersion2To3()
            };

        /// <summary>
        /// Converts version 1 rows to version 2 by copying each non-empty row and adding a Type
        /// byte before the name.
        /// </summary>
        internal sealed class FromVersion1To2 :
            UpgradeFile.IUpgradeVersion,
            UpgradeLockedStorageFile.IUpgradeContent
        {
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            struct RepositoryRow_Version1
            {
                public uint Id;
                public uint ModuleId;
                public uint ParentModuleId;
                public int OwnerId;
                public byte[] Guid;
                public string Name;

                /// <summary>
                /// Left as the default struct, so Id, ModuleId and ParentModuleId are all zero;
                /// IsEmpty therefore treats a row with those three fields at zero as empty.
                /// </summary>
                internal static readonly RepositoryRow_Version1 Empty;

                public RepositoryRow_Version1(
                    uint id, uint moduleId, uint parentModuleId, int ownerId,
                    byte[] guid, string name)
                {
                    Id = id;
                    ModuleId = moduleId;
                    ParentModuleId = parentModuleId;
                    OwnerId = ownerId;
                    // A null guid becomes 16 zero bytes, so the writer never gets a null array.
                    Guid = guid ?? new byte[16];
                    Name = name;
                }

                internal static bool IsEmpty(ref RepositoryRow_Version1 repository)
                {
                    return repository.Id == Empty.Id
                        && repository.ModuleId == Empty.ModuleId
                        && repository.ParentModuleId == Empty.ParentModuleId;
                }
            }

            public short BaseVersion { get { return 1; } }
            public short TargetVersion { get { return 2; } }

            /// <summary>
            /// Delegates the file handling to UpgradeLockedStorageFile, passing this instance as
            /// the row converter.
            /// </summary>
            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath, string upgradeTmpPath, IActiveAlertTopic metadataAlertTopic)
            {
                UpgradeLockedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    BaseVersion,
                    TargetVersion,
                    upgradeContent: this,
                    metadataAlertTopic);
            }

            /// <summary>
            /// Reads rows until the reader reaches srcLength. Empty rows are dropped, so the
            /// version 2 file can have fewer rows than the source.
            /// </summary>
            void UpgradeLockedStorageFile.IUpgradeContent.Upgrade(
                PlasticBinaryReader srcReader, long srcLength, PlasticBinaryWriter dstWriter)
            {
                while (srcReader.Position < srcLength)
                {
                    RepositoryRow_Version1 repository =
                        ReadRepositoryFromVersion1(srcReader);

                    if (RepositoryRow_Version1.IsEmpty(ref repository))
                        continue;

                    WriteRepositoryAsVersion2(ref repository, dstWriter);
                }
            }

            static RepositoryRow_Version1 ReadRepositoryFromVersion1(
                PlasticBinaryReader reader)
            {
                // The reads follow the version 1 row layout in order: three unsigned ints, a
                // signed owner, the GUID bytes, then the length-prefixed name.
                return new RepositoryRow_Version1(
                    reader.ReadUInt32(),
                    reader.ReadUInt32(),
                    reader.ReadUInt32(),
                    reader.ReadInt32(),
                    reader.ReadBytes(GuidSerializer.GUID_SIZE),
                    reader.ReadString());
            }

            static void WriteRepositoryAsVersion2(
                ref RepositoryRow_Version1 repository,
                PlasticBinaryWriter writer)
            {
                writer.WriteUInt32(repository.Id);
                writer.WriteUInt32(repository.ModuleId);
                writer.WriteUInt32(repository.ParentModuleId);
                writer.WriteInt32(repository.OwnerId);
                writer.WriteBytes(repository.Guid);
                // Every upgraded row gets the constant Type value 1, written between the GUID and
                // the name as the version 2 layout expects.
                writer.WriteByte(1);
                writer.WriteString(repository.Name);
            }
        }

        /// <summary>
        /// Merges the version 2 live and deleted repository files into one version 3 file of
        /// fixed-size rows, with names moved to a separate names file.
        /// </summary>
        sealed class FromVersion2To3 : UpgradeFile.IUpgradeVersion
        {
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            struct RepositoryRow_Version2
            {
                internal const short VERSION = 2;

                internal uint Id;
                internal uint ModuleId;
                internal uint ParentModuleId;
                internal int OwnerId;
                internal byte[] Guid;
                internal byte Type;
                internal string Name;

                /// <summary>
                /// Default struct, so emptiness means Id, ModuleId and ParentModuleId are all zero,
                /// as in version 1.
                /// </summary>
                internal static readonly RepositoryRow_Version2 Empty;

                internal RepositoryRow_Version2(
                    uint id, uint moduleId, uint parentModuleId, int ownerId,
                    byte[] guid, byte type, string name)
                {
                    Id = id;
                    ModuleId = moduleId;
                    ParentModuleId = parentModuleId;
                    OwnerId = ownerId;
                    Guid = guid ?? new byte[16];
                    Type = type;
                    Name = name;
                }

                internal static bool IsEmpty(
                    ref RepositoryRow_Version2 repository)
                {
                    return repository.Id == Empty.Id
                        && repository.ModuleId == Empty.ModuleId
                        && repository.ParentModuleId == Empty.ParentModuleId;
                }
            }

            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            struct DeletedRepositoryRow_Version2
            {
                internal const short VERSION = 2;

                internal uint Id;
                internal uint ModuleId;
                internal uint ParentModuleId;
                internal int OwnerId;
                internal byte[] Guid;
                internal byte Type;
                internal string Name;
                /// <summary>
                /// In the deleted row this field comes after the name, and it is read last.
                /// </summary>
                internal long DeleteTimeStamp;

                internal static readonly DeletedRepositoryRow_Version2 Empty;

                internal DeletedRepositoryRow_Version2(
                    uint id, uint moduleId, uint parentModuleId, int ownerId,
                    byte[] guid, byte type, string name, long deleteTimeStamp)
                {
                    Id = id;
                    ModuleId = moduleId;
                    ParentModuleId = parentModuleId;
                    OwnerId = ownerId;
                    Guid = guid;
                    Name = name;
                    Type = type;
                    DeleteTimeStamp = deleteTimeStamp;
                }

                internal static bool IsEmpty(
                    ref DeletedRepositoryRow_Version2 deletedRepository)
                {
                    return deletedRepository.Id == Empty.Id
                        && deletedRepository.ModuleId == Empty.ModuleId
                        && deletedRepository.ParentModuleId == Empty.ParentModuleId;
                }
            }

            /// <summary>
            /// Written directly through a pointer into the mapped file, so every field is a value
            /// type and the layout is packed with no padding.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            internal unsafe struct RepositoryRow_Version3
            {
                internal const short VERSION = 3;
                /// <summary>
                /// Must equal the packed size of the fields: four bytes each for Id, ModuleId,
                /// ParentId, ParentModuleId, OwnerId and NameOffset, plus the GUID buffer, eight
                /// for TimeStamp and one each for Type and State. Rows are stepped by this constant
                /// when written.
                /// </summary>
                internal const int STRUCT_SIZE = 50;

                internal uint Id;
                internal uint ModuleId;
                internal fixed byte Guid[GuidSerializer.GUID_SIZE];
                internal long TimeStamp;
                internal uint ParentId;
                internal uint ParentModuleId;
                internal int OwnerId;
                internal uint NameOffset;
                internal byte Type;
                internal byte State;

                /// <summary>
                /// The byte offset of OwnerId in the packed layout: four uints (Id, ModuleId,
                /// ParentId, ParentModuleId), the GUID buffer and the long TimeStamp come before
                /// it.
                /// </summary>
                internal const int OwnerFieldOffset = (sizeof(uint) * 4) + GuidSerializer.GUID_SIZE + sizeof(long);

                internal RepositoryRow_Version3(
                    uint id, uint moduleId,
                    System.Guid guid,
                    long timeStamp,
                    uint parentId, uint parentModuleId, int ownerId, uint nameOffset,
                    byte type, byte state)
                {
                    Id = id;
                    ModuleId = moduleId;
                    TimeStamp = timeStamp;
                    ParentId = parentId;
                    ParentModuleId = parentModuleId;
                    OwnerId = ownerId;
                    NameOffset = nameOffset;
                    Type = type;
                    State = state;

                    // The fixed-size buffer must be pinned to get a pointer for WriteGuid, even
                    // inside the constructor.
                    fixed (byte* ptr = Guid)
                    {
                        WriteGuid.ToRowField(guid, ptr);
                    }
                }

                /// <summary>
                /// Reads the GUID back out of the pinned fixed-size buffer.
                /// </summary>
                internal static System.Guid GetGuid(ref RepositoryRow_Version3 repository)
                {
                    fixed (byte* ptr = repository.Guid)
                    {
                        return ReadGuid.FromRowField(ptr);
                    }
                }

                /// <summary>
                /// The empty marker uses uint.MaxValue for Id and ModuleId instead of zero. The
                /// converters return it for empty source rows so that UpgradeRepositories can skip
                /// them.
                /// </summary>
                internal static readonly RepositoryRow_Version3 Empty = new RepositoryRow_Version3(
                    uint.MaxValue,
                    uint.MaxValue,
                    System.Guid.Empty, -1,
                    uint.MaxValue,
                    uint.MaxValue,
                    0,
                    0, 0, (byte)RepositoryState_Version3.Available);

                /// <summary>
                /// Only Id and ModuleId are compared. Any row with both at uint.MaxValue counts as
                /// empty, whatever its other fields hold.
                /// </summary>
                internal static bool IsEmpty(ref RepositoryRow_Version3 repository)
                {
                    return repository.Id == Empty.Id
                        && repository.ModuleId == Empty.ModuleId;
                }
            }

            /// <summary>
            /// Stored in the State byte: live repositories are written as Available and rows from
            /// the deleted file as Deleted.
            /// </summary>
            internal enum RepositoryState_Version3 : byte
            {
                Available = 0,
                Deleted = 1
            }

            public short BaseVersion { get { return 2; } }
            public short TargetVersion { get { return 3; } }

            /// <summary>
            /// Runs the whole version 2 to 3 migration. It opens the sources, rebuilds names.dat
            /// from scratch, writes live and then deleted rows into the temporary mapped file, and
            /// swaps the files in. names.dat is removed if anything fails.
            /// </summary>
            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath, string upgradeTmpPath, IActiveAlertTopic metadataAlertTopic)
            {
                string repositoriesFilePath = filePath;
                string upgradeRepositoriesTmpPath = upgradeTmpPath;

                var path = System.IO.Path.GetDirectoryName(filePath);
                // Both the deleted repositories file and the names file are looked up in the same
                // directory as the repositories file.
                string deletedRepositoriesFilePath = System.IO.Path.Combine(path, "deletedrepositories.dat");
                string namesFilePath = System.IO.Path.Combine(path, "names.dat");

                LockedStorageFile repositoriesFile = LockedStorageFile.Build(
                    repositoriesFilePath, BaseVersion, metadataAlertTopic);

                // Stays null when there is no deleted repositories file, which later selects the
                // single-pass path.
                LockedStorageFile deletedRepositoriesFile = null;

                if (File.Exists(deletedRepositoriesFilePath))
                {
                    deletedRepositoriesFile = LockedStorageFile.BuildUpgradingVersion(
                        deletedRepositoriesFilePath, 2,
                        UpgradeDeletedRepositoryFile.Upgrades, metadataAlertTopic);

                    // The migration is delayed until data is accessed (for reading) for the first time.
                    // But since we are going to write to this deleted repository file, we need to get the UPGRADED file size to properly
                    // set the offset for writing. Otherwise, the writes will corrupt the data.
                    long dummy;
                    deletedRepositoriesFile.ReleaseReader(
                        deletedRepositoriesFile.AcquireBinaryReader(out dummy));
                }

                // Any existing names file is removed so that name offsets start from a freshly
                // created file.
                if (File.Exists(namesFilePath))
                {
                    File.Delete(namesFilePath);
                }

                try
                {
                    // Shared by both passes, so a deleted repository whose name matches a live one
                    // reuses the same stored name and offset.
                    var nameOffsetCache = new Dictionary<string, uint>();

                    LockedStorageFile.Create(namesFilePath, 1);

                    LockedStorageFile namesFile = LockedStorageFile.Build(
                        namesFilePath, 1, metadataAlertTopic);

                    // The temporary file is created at the target version before being opened with
                    // the version 3 row size.
                    MemoryMappedStorageFile.Create(upgradeTmpPath, TargetVersion);

                    IMemoryMappedStorageFile upgradeRepositoriesFile = StandardPerfMemoryMappedFile.Build(
                        upgradeTmpPath, TargetVersion, RepositoryRow_Version3.STRUCT_SIZE,
                        null, metadataAlertTopic);

                    // First pass: live repositories, each marked Available.
                    UpgradeRepositories(
                        repositoriesFile, upgradeRepositoriesFile, namesFile, nameOffsetCache,
                        UpgradeFromRepositoryVersion2);

                    // Without a deleted file, only the repositories file is swapped and the second
                    // pass is skipped.
                    if (deletedRepositoriesFile == null)
                    {
                        ReplaceUpgradedFile(
                            filePath, null,
                            upgradeTmpPath, metadataAlertTopic);

                        return;
                    }

                    // Second pass: deleted repositories are appended after the live rows in the
                    // same temporary file and marked Deleted.
                    UpgradeRepositories(
                        deletedRepositoriesFile, upgradeRepositoriesFile, namesFile, nameOffsetCache,
                        UpgradeFromDeletedRepositoryVersion2);

                    ReplaceUpgradedFile(
                        filePath, deletedRepositoriesFilePath,
                        upgradeTmpPath, metadataAlertTopic);
                }
                catch
                {
                    // A failure in either pass or the swap leaves no partial names file behind.
                    if (File.Exists(namesFilePath))
                    {
                        File.Delete(namesFilePath);
                    }

                    throw;
                }
            }

            /// <summary>
            /// Backs up the repositories file as ".v2", moves the upgraded file into place, then
            /// renames the deleted repositories file to its own ".v2" name. Only a failure of the
            /// main move triggers a restore and a rethrow.
            /// </summary>
            static void ReplaceUpgradedFile(
                string repositoriesFilePath,
                string deletedRepositoriesFilePath,
                string upgradeRepositoriesTmpPath,
                IActiveAlertTopic metadataAlertTopic)
            {
                string repositoriesFileNewPath = repositoriesFilePath + ".v2";

                System.IO.File.Move(repositoriesFilePath, repositoriesFileNewPath, overwrite: true);

                try
                {
                    System.IO.File.Move(upgradeRepositoriesTmpPath, repositoriesFilePath, true);

                    if (deletedRepositoriesFilePath == null)
                        return;

                    try
                    {
                        // This move does not overwrite, so an existing ".v2" file for the deleted
                        // repositories makes it throw. That failure is only logged, and the
                        // upgrade still counts as done.
                        System.IO.File.Move(deletedRepositoriesFilePath, deletedRepositoriesFilePath + ".v2");
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat(
                            "Cannot create the backup file for '{0}' due to: {1}",
                            deletedRepositoriesFilePath,
                            ex.Message);
                    }
                }
                catch
                {
                    try
                    {
                        // Restores the original repositories file when the upgraded file could not
                        // be moved in.
                        System.IO.File.Move(repositoriesFileNewPath, repositoriesFilePath, true);
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat(
                            "Cannot restore the backup file for '{0}' due to: {1}",
                            repositoriesFilePath,
                            ex.Message);

                        // A failed restore is also raised on the alert topic, since the
                        // repositories path may be left without a file.
                        metadataAlertTopic.Error(
                            "Cannot restore the file '{0}' after upgrade error. Error: {1}",
                            repositoriesFilePath,
                            ex.Message);
                    }
                    throw;
                }
            }

            /// <summary>
            /// Converts one source file row by row through the given converter and writes each
            /// non-empty version 3 row straight into an overcommitted append region of the mapped
            /// file. New names go to the names file. Names are committed only if every row
            /// converts, and the mapped region keeps only the bytes of rows actually written, or
            /// none on failure.
            /// </summary>
            static unsafe void UpgradeRepositories(
                LockedStorageFile originalRepositoriesFile,
                IMemoryMappedStorageFile upgradeRepositoriesFile,
                LockedStorageFile namesFile,
                Dictionary<string, uint> nameOffsetCache,
                Func<PlasticBinaryReader, PlasticBinaryWriter, Dictionary<string, uint>, RepositoryRow_Version3> upgradeRepository)
            {
                long srcLength;
                PlasticBinaryReader srcReader =
                    originalRepositoriesFile.AcquireBinaryReaderForUpgrade(out srcLength);

                try
                {
                    long sizeWritten = 0;
                    long upgradeFileOffset;
                    // Smallest v2 row: fixed fields, Type byte and the one-byte length prefix of an
                    // empty name.
                    const int minSourceRowSize =
                        (sizeof(uint) * 3) + sizeof(int) + GuidSerializer.GUID_SIZE + sizeof(byte) + sizeof(byte);
                    // Enough room for the largest possible row count. Only sizeWritten bytes are
                    // kept on release.
                    byte* upgradeData = upgradeRepositoriesFile.AcquireAppendPointer(
                        // There is no way to know beforehand how many repositories
                        // are there without first reading the whole file, so we overcommit.
                        (srcLength / minSourceRowSize + 1) * RepositoryRow_Version3.STRUCT_SIZE, out upgradeFileOffset);

                    try
                    {
                        // Each pass takes its own append writer on the names file, so the second
                        // pass adds names after those committed by the first.
                        PlasticBinaryWriter namesWriter = namesFile.AcquireBinaryWriterForAppend();

                        try
                        {
                            // Row positions start at the offset returned with the append pointer,
                            // so rows from the second pass follow the first pass's rows.
                            long pos = upgradeFileOffset;
                            while (srcReader.Position < srcLength)
                            {
                                RepositoryRow_Version3 updatedRepository = upgradeRepository(
                                    srcReader, namesWriter, nameOffsetCache);

                                // Empty source rows come back as the version 3 Empty marker and
                                // take no space in the output.
                                if (RepositoryRow_Version3.IsEmpty(ref updatedRepository))
                                    continue;

                                // Each row is copied as a whole struct to upgradeData advanced by
                                // pos, and pos then grows by STRUCT_SIZE. For example, the third
                                // written row lands at the starting offset plus 100.
                                RepositoryRow_Version3* dest = (RepositoryRow_Version3*)((nint)upgradeData + pos);
                                *dest = updatedRepository;

                                pos += RepositoryRow_Version3.STRUCT_SIZE;
                                sizeWritten += RepositoryRow_Version3.STRUCT_SIZE;
                            }

                            // Names are committed only after every row of this pass has converted,
                            // so the row offsets and the stored names stay in step.
                            namesFile.CommitForAppend(namesWriter);
                        }
                        catch
                        {
                            namesFile.RollbackForAppend(namesWriter);
                            throw;
                        }
                    }
                    catch
                    {
                        // Zeroing before the rethrow makes the release keep none of the rows
                        // written in this pass.
                        sizeWritten = 0;
                        throw;
                    }
                    finally
                    {
                        // Trims the overcommitted region to the bytes of the rows actually
                        // written, on success and on failure.
                        upgradeRepositoriesFile.ReleaseAppendPointer(sizeWritten);
                    }
                }
                finally
                {
                    // The source reader is closed however the pass ends.
                    srcReader.Close();
                }
            }

            /// <summary>
            /// Turns one live version 2 row into a version 3 row. TimeStamp is
            /// DateTime.MinValue.Ticks, which is zero. When ModuleId is non-zero, ParentId takes
            /// the row's own Id and ParentModuleId is carried over; when it is zero, both take the
            /// RepId.Invalid values.
            /// </summary>
            static RepositoryRow_Version3 UpgradeFromRepositoryVersion2(
                PlasticBinaryReader srcReader,
                PlasticBinaryWriter namesWriter,
                Dictionary<string, uint> nameOffsetCache)
            {
                RepositoryRow_Version2 repository =
                    ReadRepositoryFromVersion2(srcReader);

                if (RepositoryRow_Version2.IsEmpty(ref repository))
                    return RepositoryRow_Version3.Empty;

                uint nameOffset = GeNameOffset(repository.Name, namesWriter, nameOffsetCache);

                return new RepositoryRow_Version3(
                    repository.Id,
                    repository.ModuleId,
                    new Guid(repository.Guid),
                    System.DateTime.MinValue.Ticks,
                    repository.ModuleId != 0 ? repository.Id : RepId.Invalid.Id,
                    repository.ModuleId != 0 ? repository.ParentModuleId : RepId.Invalid.DeprecatedModuleId,
                    repository.OwnerId,
                    nameOffset,
                    repository.Type,
                    (byte)RepositoryState_Version3.Available);
            }

            /// <summary>
            /// Same mapping as for live rows, except that TimeStamp keeps the row's delete
            /// timestamp and State is Deleted.
            /// </summary>
            static RepositoryRow_Version3 UpgradeFromDeletedRepositoryVersion2(
                PlasticBinaryReader srcReader,
                PlasticBinaryWriter namesWriter,
                Dictionary<string, uint> nameOffsetCache)
            {
                DeletedRepositoryRow_Version2 deletedRepository =
                    ReadDeletedRepositoryFromVersion2(srcReader);

                if (DeletedRepositoryRow_Version2.IsEmpty(ref deletedRepository))
                    return RepositoryRow_Version3.Empty;

                uint nameOffset = GeNameOffset(deletedRepository.Name, namesWriter, nameOffsetCache);

                return new RepositoryRow_Version3(
                    deletedRepository.Id,
                    deletedRepository.ModuleId,
                    new Guid(deletedRepository.Guid),
                    deletedRepository.DeleteTimeStamp,
                    deletedRepository.ModuleId != 0 ? deletedRepository.Id : RepId.Invalid.Id,
                    deletedRepository.ModuleId != 0 ? deletedRepository.ParentModuleId : RepId.Invalid.DeprecatedModuleId,
                    deletedRepository.OwnerId,
                    nameOffset,
                    deletedRepository.Type,
                    (byte)RepositoryState_Version3.Deleted);
            }

            /// <summary>
            /// Stores each distinct name once and returns its offset. For example, a first "a" is
            /// written at the writer's current Position, say 0, and cached; a later "a" returns 0
            /// without writing anything.
            /// </summary>
            static uint GeNameOffset(string name, PlasticBinaryWriter nameWriter, Dictionary<string, uint> nameOffsetCache)
            {
                if (nameOffsetCache.TryGetValue(name, out uint nameOffset))
                    return nameOffset;

                // The offset is taken before writing, so it points at the start of the stored
                // string.
                nameOffset = (uint) nameWriter.Position;
                nameWriter.WriteString(name);
                nameOffsetCache[name] = nameOffset;

                return nameOffset;
            }

            static RepositoryRow_Version2 ReadRepositoryFromVersion2(
                PlasticBinaryReader reader)
            {
                // The reads follow the version 2 live row layout: the version 1 fields with the
                // Type byte between the GUID and the name.
                return new RepositoryRow_Version2(
                    reader.ReadUInt32(),
                    reader.ReadUInt32(),
                    reader.ReadUInt32(),
                    reader.ReadInt32(),
                    reader.ReadBytes(GuidSerializer.GUID_SIZE),
                    reader.ReadByte(),
                    reader.ReadString());
            }

            static DeletedRepositoryRow_Version2 ReadDeletedRepositoryFromVersion2(
                PlasticBinaryReader reader)
            {
                // Same layout as a live version 2 row, followed by an eight-byte delete timestamp
                // after the name.
                return new DeletedRepositoryRow_Version2(
                    reader.ReadUInt32(),
                    reader.ReadUInt32(),
                    reader.ReadUInt32(),
                    reader.ReadInt32(),
                    reader.ReadBytes(GuidSerializer.GUID_SIZE),
                    reader.ReadByte(),
                    reader.ReadString(),
                    reader.ReadInt64());
            }

            static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
        }
    }
}
