/*
 * Upgrades a repositories triggers storage file from format version 1 to version 2, copying the
 * trigger rows it keeps and appending one byte to each. The Upgrades list exposes the single
 * upgrade step. Its UpgradeContent entry point passes the file paths, both version numbers and
 * itself, as the content upgrader, to UpgradeLockedStorageFile.UpgradeFile. The Upgrade method
 * reads version 1 rows back to back from the source reader and writes version 2 rows to the
 * destination writer, dropping rows whose id is -1.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Upgrades
{
    internal sealed class UpgradeRepositoriesTriggersFile
    {
        /// <summary>
        /// Version steps for this file; it holds one step, from 1 to 2.
        /// </summary>
        public static readonly List<UpgradeFile.IUpgradeVersion> Upgrades =
            new List<UpgradeFile.IUpgradeVersion>
            {
                new FromVersion1To2()
            };

        private sealed class FromVersion1To2 :
            UpgradeFile.IUpgradeVersion,
            UpgradeLockedStorageFile.IUpgradeContent
        {
            public short BaseVersion { get { return 1; } }
            public short TargetVersion { get { return 2; } }

            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                Codice.CM.Server.IActiveAlertTopic metadataAlertTopic)
            {
                UpgradeLockedStorageFile.UpgradeFile(
                    filePath, upgradeTmpPath, BaseVersion, TargetVersion, this,
                    metadataAlertTopic);
            }

            void UpgradeLockedStorageFile.IUpgradeContent.Upgrade(
                PlasticBinaryReader srcReader,
                long srcLength,
                PlasticBinaryWriter dstWriter)
            {
                // Rows are read until the reader's position reaches srcLength, so each row is
                // consumed even when it is dropped; a file with three rows whose second has id -1
                // yields two rows.
                while (srcReader.Position < srcLength)
                {
                    TriggerRow_Version1 trigger = ReadTriggerFromVersion1(srcReader);

                    // Rows with id -1 are not written, so they are absent from the version 2 file.
                    if (trigger.Id == -1)
                        continue;

                    WriteTriggerAsVersion2(ref trigger, dstWriter);
                }
            }

            private static TriggerRow_Version1 ReadTriggerFromVersion1(
                PlasticBinaryReader reader)
            {
                // Arguments are evaluated in order and must follow the stored field order: four
                // Int32 values, two bytes, three strings; any change would misalign every
                // following row.
                return new TriggerRow_Version1(
                    reader.ReadInt32(),
                    reader.ReadInt32(),
                    reader.ReadInt32(),
                    reader.ReadInt32(),
                    reader.ReadByte(),
                    reader.ReadByte(),
                    reader.ReadString(),
                    reader.ReadString(),
                    reader.ReadString());
            }

            private static void WriteTriggerAsVersion2(
                ref TriggerRow_Version1 trigger,
                PlasticBinaryWriter writer)
            {
                // Fields are written in the same order they were read, so a version 2 row is the
                // version 1 row followed by one trailing byte.
                writer.WriteInt32(trigger.Id);
                writer.WriteInt32(trigger.OwnerId);
                writer.WriteInt32(trigger.AclId);
                writer.WriteInt32(trigger.Position);
                writer.WriteByte(trigger.Type);
                writer.WriteByte(trigger.EventType);
                writer.WriteString(trigger.Name);
                writer.WriteString(trigger.Path);
                writer.WriteString(trigger.Filter);

                // This field didn't exist in Version1 of the triggers table,
                // but it's necessary in Version2
                writer.WriteByte(1);
            }

            /// <summary>
            /// Holds one version 1 row between reading it and rewriting it.
            /// </summary>
            private struct TriggerRow_Version1
            {
                internal TriggerRow_Version1(
                    int id,
                    int ownerId,
                    int aclId,
                    int position,
                    byte type,
                    byte eventType,
                    string name,
                    string path,
                    string filter)
                {
                    Id = id;
                    OwnerId = ownerId;
                    AclId = aclId;
                    Position = position;
                    Type = type;
                    EventType = eventType;
                    Name = name;
                    Path = path;
                    Filter = filter;
                }

                internal int Id;
                internal int OwnerId;
                internal int AclId;
                internal int Position;
                internal byte Type;
                internal byte EventType;
                internal string Name;
                internal string Path;
                internal string Filter;
            }
        }
    }
}
