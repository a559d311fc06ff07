/*
 * Upgrades the deleted-repository file from version 1 to version 2 through
 * UpgradeLockedStorageFile, which works with a binary reader and writer rather than raw pointers.
 * Upgrade reads variable-length version 1 records until the source length is reached, drops
 * records whose three leading ids are all zero, and writes each remaining record with one extra
 * byte after the guid. The version 1 record struct is private to this step and is used only as an
 * in-memory holder between reading and writing.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.CM.Common.Serialization;
using System.IO.MemoryMappedFiles;

namespace DatalayerFs.Upgrades
{
    public static class UpgradeDeletedRepositoryFile
    {
        public static readonly List<UpgradeFile.IUpgradeVersion> Upgrades = new List<UpgradeFile.IUpgradeVersion>
        {
            new FromVersion1To2()
        };

        sealed class FromVersion1To2 : UpgradeFile.IUpgradeVersion, UpgradeLockedStorageFile.IUpgradeContent
        {
#pragma warning disable 109 // to ignore the warning of our custom 'new' keyword and silence the build pipelines
            /// <summary>
            /// The public properties with the new modifier implicitly implement the interface
            /// members; warning 109 is suppressed around them, and the target version is the
            /// literal 2.
            /// </summary>
            public new short BaseVersion { get { return DeletedRepositoryRow_Version1.VERSION; } }
            public new short TargetVersion { get { return 2; } }
#pragma warning restore 109 // enable the warning in the rest of the code

            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                Codice.CM.Server.IActiveAlertTopic metadataAlertTopic)
            {
                // No row sizes are passed here, unlike the memory-mapped upgrades, because these
                // records vary in length.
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
                // Each iteration reads a whole record, which advances Position, so the loop ends
                // once the reader reaches srcLength.
                while (srcReader.Position < srcLength)
                {
                    DeletedRepositoryRow_Version1 repositoryVersion1 =
                        ReadDeletedRepositoryFromVersion1(srcReader);

                    // Empty is the default struct, so a record is skipped only when Id, ModuleId
                    // and ParentModuleId are all zero; its other fields are not checked.
                    if (DeletedRepositoryRow_Version1.IsEmpty(ref repositoryVersion1))
                        continue;

                    WriteDeletedRepositoryAsVersion2(ref repositoryVersion1, dstWriter);
                }
            }

            static DeletedRepositoryRow_Version1 ReadDeletedRepositoryFromVersion1(PlasticBinaryReader reader)
            {
                // The order of these reads defines the version 1 layout: three uint ids, an int
                // owner, a 16-byte guid, a string name and a long timestamp.
                return new DeletedRepositoryRow_Version1
                (
                    reader.ReadUInt32(),
                    reader.ReadUInt32(),
                    reader.ReadUInt32(),
                    reader.ReadInt32(),
                    reader.ReadBytes(16), //guid 16 bytes
                    reader.ReadString(),
                    reader.ReadInt64()
                );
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
                // The constant byte 1 written between the guid and the name is the only layout
                // difference from version 1.
                writer.WriteByte(1);
                writer.WriteString(repository.Name);
                writer.WriteInt64(repository.DeleteTimeStamp);
            }

            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            struct DeletedRepositoryRow_Version1
            {
                public readonly uint Id;
                public readonly uint ModuleId;
                readonly internal uint ParentModuleId;
                readonly internal int OwnerId;
                readonly internal byte[] Guid;
                readonly internal string Name;
                public readonly long DeleteTimeStamp;

                /// <summary>
                /// A default instance whose ids are all zero; IsEmpty compares against it.
                /// </summary>
                readonly internal static DeletedRepositoryRow_Version1 Empty = new DeletedRepositoryRow_Version1();

                internal const short VERSION = 1;

                public DeletedRepositoryRow_Version1(
                    uint id, uint moduleId, uint parentModuleId, int ownerId,
                    byte[] guid, string name, long deleteTimeStamp)
                {
                    Id = id;
                    ModuleId = moduleId;
                    ParentModuleId = parentModuleId;
                    OwnerId = ownerId;
                    Guid = guid;
                    Name = name;
                    DeleteTimeStamp = deleteTimeStamp;
                }

                internal static bool IsEmpty(ref DeletedRepositoryRow_Version1 deletedRepository)
                {
                    return deletedRepository.Id == Empty.Id
                        && deletedRepository.ModuleId == Empty.ModuleId
                        && deletedRepository.ParentModuleId == Empty.ParentModuleId;
                }
            }
        }
    }
}
