/*
 * Registers the single upgrade step for the deleted repositories file, from version 1 to version
 * 2. UpgradeFile drives the step by calling UpgradeContent, which passes the work to
 * UpgradeLockedStorageFile with this object as the content converter. The converter's Upgrade
 * reads each version 1 record from the source stream, drops empty records and writes the rest in
 * the version 2 layout. That layout is the version 1 layout with one extra byte, always 1,
 * inserted between the guid and the name.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;

namespace DatalayerFs.Upgrades
{
    public static class UpgradeDeletedRepositoryFile
    {
        /// <summary>
        /// UpgradeFile.Upgrade applies steps in list order, so any later step must be appended
        /// after this one.
        /// </summary>
        public static readonly List<UpgradeFile.IUpgradeVersion> Upgrades
         = new List<UpgradeFile.IUpgradeVersion>
        {
            new FromVersion1To2(),
        };

        sealed class FromVersion1To2 : UpgradeFile.IUpgradeVersion, UpgradeLockedStorageFile.IUpgradeContent
        {
            public short BaseVersion
            {
                // Taken from the row's own VERSION constant, which keeps the base version and the
                // layout read below together.
                get { return DeletedRepositoryRow_Version1.VERSION; }
            }

            public short TargetVersion
            {
                get { return 2; }
            }

            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                IActiveAlertTopic metadataAlertTopic)
            {
                // Passes this instance as the content converter, so the stream conversion below
                // runs inside UpgradeLockedStorageFile's read and append.
                UpgradeLockedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    BaseVersion,
                    TargetVersion,
                    this,
                    metadataAlertTopic);
            }

            void UpgradeLockedStorageFile.IUpgradeContent.Upgrade(
                PlasticBinaryReader srcReader,
                long srcLength,
                PlasticBinaryWriter dstWriter)
            {
                // Records vary in length because of the name string, so the loop reads one record
                // at a time until the reader reaches the source length, rather than stepping a
                // fixed stride.
                while (srcReader.Position < srcLength)
                {
                    DeletedRepositoryRow_Version1 deletedRepository =
                        ReadDeletedRepositoryFromVersion1(srcReader);

                    // Empty records are dropped, so the upgraded file can hold fewer records than
                    // the source.
                    if (DeletedRepositoryRow_Version1.IsEmpty(ref deletedRepository))
                        continue;

                    WriteDeletedRepositoryAsVersion2(ref deletedRepository, dstWriter);
                }
            }

            static DeletedRepositoryRow_Version1 ReadDeletedRepositoryFromVersion1(
                PlasticBinaryReader reader)
            {
                // Arguments are evaluated left to right, so the named arguments also fix the read
                // order: three uint ids, an int owner, 16 guid bytes, the name, then a long
                // timestamp. This order must match the version 1 layout exactly.
                return new DeletedRepositoryRow_Version1(
                    id: reader.ReadUInt32(),
                    moduleId: reader.ReadUInt32(),
                    parentModuleId: reader.ReadUInt32(),
                    ownerId: reader.ReadInt32(),
                    guid: reader.ReadBytes(16),
                    name: reader.ReadString(),
                    deleteTimeStamp: reader.ReadInt64());
            }

            static void WriteDeletedRepositoryAsVersion2(
                ref DeletedRepositoryRow_Version1 repository,
                PlasticBinaryWriter writer)
            {
                writer.WriteUInt32(repository.Id);
                writer.WriteUInt32(repository.ModuleId);
                writer.WriteUInt32(repository.ParentModuleId);
                writer.WriteInt32(repository.OwnerId);
                writer.WriteBytes(repository.Guid);
                // This is the one field added in version 2, written as 1 for every upgraded
                // record. Its position between the guid and the name is part of the version 2
                // layout.
                writer.WriteByte(1);
                writer.WriteString(repository.Name);
                writer.WriteInt64(repository.DeleteTimeStamp);
            }

            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            struct DeletedRepositoryRow_Version1
            {
                public const short VERSION = 1;

                public DeletedRepositoryRow_Version1(
                    uint id,
                    uint moduleId,
                    uint parentModuleId,
                    int ownerId,
                    byte[] guid,
                    string name,
                    long deleteTimeStamp)
                {
                    Id = id;
                    ModuleId = moduleId;
                    ParentModuleId = parentModuleId;
                    OwnerId = ownerId;
                    Guid = guid;
                    Name = name;
                    DeleteTimeStamp = deleteTimeStamp;
                }

                /// <summary>
                /// A record counts as empty when its three ids equal those of Empty, which is never
                /// assigned and so keeps default values. Owner, guid, name and timestamp are not
                /// compared.
                /// </summary>
                internal static bool IsEmpty(ref DeletedRepositoryRow_Version1 deletedRepository)
                {
                    return deletedRepository.Id == Empty.Id &&
                        deletedRepository.ModuleId == Empty.ModuleId &&
                        deletedRepository.ParentModuleId == Empty.ParentModuleId;
                }

                internal static readonly DeletedRepositoryRow_Version1 Empty;

                public uint Id;
                public uint ModuleId;

                internal uint ParentModuleId;
                internal int OwnerId;

                internal byte[] Guid;
                internal string Name;
                public long DeleteTimeStamp;
            }
        }
    }
}
