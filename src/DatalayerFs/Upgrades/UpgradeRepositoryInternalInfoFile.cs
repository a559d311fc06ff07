/*
 * Upgrades the on-disk repository internal info file through its version chain. The Upgrades list
 * gives the steps in order: a step shared with the repositories file, then a version 2 to 3 step.
 * The 2 to 3 step hands the locked-file handling to UpgradeLockedStorageFile, which calls back
 * into the row copier here. That copier reads each version 2 row, drops rows marked empty and
 * writes the rest without their parent module id.
 */
using System.Collections.Generic;

using static DatalayerFs.Upgrades.UpgradeFile;

using Codice.CM.Common.Serialization;
using Codice.CM.Server;

namespace DatalayerFs.Upgrades
{
    public class UpgradeRepositoryInternalInfoFile
    {
        /// <summary>
        /// List order is the order in which the upgrade steps run.
        /// </summary>
        public static readonly List<IUpgradeVersion> Upgrades = new List<IUpgradeVersion>()
        {
            new UpgradeRepositoriesFile.FromVersion1To2(),
            new FromVersion2To3()
        };

        sealed class FromVersion2To3 : IUpgradeVersion, UpgradeLockedStorageFile.IUpgradeContent
        {
            public short BaseVersion { get { return 2; } }
            public short TargetVersion { get { return 3; } }

            void IUpgradeVersion.UpgradeContent(
                string filePath, string upgradeTmpPath, IActiveAlertTopic metadataAlertTopic)
            {
                // Passing this as the content upgrader makes the helper call back into the Upgrade
                // method below for the row copy.
                UpgradeLockedStorageFile.UpgradeFile(filePath, upgradeTmpPath, BaseVersion, TargetVersion, this, metadataAlertTopic);
            }

            void UpgradeLockedStorageFile.IUpgradeContent.Upgrade(
                PlasticBinaryReader srcReader, long srcLength, PlasticBinaryWriter dstWriter)
            {
                // Rows vary in length because of the trailing string, so the loop stops on the
                // position reaching srcLength and not on a row count.
                while (srcReader.Position < srcLength)
                {
                    RepositoryInternalInfoRow_Version2 repository = ReadRepositoryFromVersion2(srcReader);

                    // Empty rows are not copied, so the version 3 file can hold fewer rows than
                    // the source.
                    if (RepositoryInternalInfoRow_Version2.IsEmpty(ref repository))
                        continue;

                    WriteRepositoryAsVersion3(ref repository, dstWriter);
                }
            }

            static RepositoryInternalInfoRow_Version2 ReadRepositoryFromVersion2(PlasticBinaryReader reader)
            {
                // C# evaluates arguments left to right, so the reads follow the version 2 layout:
                // id, module id, parent module id, owner id, 16 guid bytes, type, name.
                return new RepositoryInternalInfoRow_Version2(
                   reader.ReadUInt32(),
                   reader.ReadUInt32(),
                   reader.ReadUInt32(),
                   reader.ReadInt32(),
                   reader.ReadBytes(16),
                   reader.ReadByte(),
                   reader.ReadString());
            }

            /// <summary>
            /// The version 3 layout is the version 2 layout without ParentModuleId.
            /// </summary>
            static void WriteRepositoryAsVersion3(ref RepositoryInternalInfoRow_Version2 repository, PlasticBinaryWriter writer)
            {
                writer.WriteUInt32(repository.Id);
                writer.WriteUInt32(repository.ModuleId);
                writer.WriteInt32(repository.OwnerId);
                writer.WriteBytes(repository.Guid);
                writer.WriteByte(repository.Type);
                writer.WriteString(repository.Name);
            }

            struct RepositoryInternalInfoRow_Version2
            {
                public uint Id;
                public uint ModuleId;
                public uint ParentModuleId;
                public int OwnerId;
                public byte[] Guid;
                public byte Type;
                public string Name;

                public const short VERSION = 2;

                /// <summary>
                /// The sentinel marking an unused row has all three ids set to uint.MaxValue.
                /// </summary>
                internal static readonly RepositoryInternalInfoRow_Version2 Empty = new RepositoryInternalInfoRow_Version2(
                    uint.MaxValue,
                    uint.MaxValue,
                    uint.MaxValue,
                    -1,
                    System.Guid.Empty.ToByteArray(),
                    0,
                    string.Empty);

                public RepositoryInternalInfoRow_Version2(
                    uint id, uint moduleId, uint parentModuleId, int ownerId, byte[] guid, byte type, string name)
                {
                    Id = id;
                    ModuleId = moduleId;
                    ParentModuleId = parentModuleId;
                    OwnerId = ownerId;
                    Guid = guid;
                    Name = name;
                    Type = type;
                }

                /// <summary>
                /// Only the three ids are compared. A row whose Id, ModuleId and ParentModuleId are
                /// all 4294967295 counts as empty even if its name is set.
                /// </summary>
                internal static bool IsEmpty(ref RepositoryInternalInfoRow_Version2 repository)
                {
                    return repository.Id == Empty.Id
                        && repository.ModuleId == Empty.ModuleId
                        && repository.ParentModuleId == Empty.ParentModuleId;
                }
            }
        }
    }
}
