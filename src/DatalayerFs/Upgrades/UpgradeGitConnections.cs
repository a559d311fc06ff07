/*
 * Converts a stored connection record through binary layouts version 1 to 4, one nested class per
 * step. Each step hands file handling to UpgradeLockedStorageFile.UpgradeFile, passing its version
 * pair and itself as the content converter. That converter reads the old layout's fields from the
 * source and writes them in the new order. The layouts chain: the layout each step writes is the
 * one the next step reads.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;
using Codice.CM.Server;

namespace DatalayerFs.Upgrades
{
    internal static class UpgradeGitConnections
    {
        /// <summary>
        /// Steps are listed in ascending order, and each TargetVersion equals the next step's
        /// BaseVersion, so no version is skipped.
        /// </summary>
        internal static readonly List<UpgradeFile.IUpgradeVersion> Upgrades = new List<UpgradeFile.IUpgradeVersion>()
        {
            new FromVersion1To2(),
            new FromVersion2To3(),
            new FromVersion3To4()
        };

        /// <summary>
        /// Moves a record from version 1 to version 2 by inserting two empty string fields after
        /// the local user name.
        /// </summary>
        sealed class FromVersion1To2 : UpgradeFile.IUpgradeVersion, UpgradeLockedStorageFile.IUpgradeContent
        {
            public short BaseVersion { get { return 1; } }
            public short TargetVersion { get { return 2; } }
    
            /// <summary>
            /// Implemented explicitly, so this is reachable only through the IUpgradeVersion
            /// interface, as in the Upgrades list.
            /// </summary>
            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath, string upgradeTmpPath, IActiveAlertTopic metadataAlertTopic)
            {
                UpgradeLockedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    this.BaseVersion,
                    this.TargetVersion,
                    this,
                    metadataAlertTopic);
            }

            void UpgradeLockedStorageFile.IUpgradeContent.Upgrade(
                PlasticBinaryReader srcReader,
                long srcLength,
                PlasticBinaryWriter dstWriter)
            {
                // If the source holds no data or is already consumed, nothing is written, so the
                // record stays empty instead of failing on a read past the end.
                if (srcReader.Position >= srcLength)
                    return;

                string localUserName = srcReader.ReadString();
                string machineName = srcReader.ReadString();
                string connectionName = srcReader.ReadString();

                dstWriter.WriteString(localUserName);

                // The version 2 reader takes these two strings as the administrator email and the
                // server user name, so both start empty.
                dstWriter.WriteString(string.Empty);
                dstWriter.WriteString(string.Empty);

                dstWriter.WriteString(machineName);
                dstWriter.WriteString(connectionName);
            }
        }

        /// <summary>
        /// Keeps all five strings unchanged and appends a 16-byte server identifier.
        /// </summary>
        sealed class FromVersion2To3 : UpgradeFile.IUpgradeVersion, UpgradeLockedStorageFile.IUpgradeContent
        {
            public short BaseVersion { get { return 2; } }
            public short TargetVersion { get { return 3; } }

            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath, string upgradeTmpPath, IActiveAlertTopic metadataAlertTopic)
            {
                UpgradeLockedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    this.BaseVersion,
                    this.TargetVersion,
                    this,
                    metadataAlertTopic);
            }

            void UpgradeLockedStorageFile.IUpgradeContent.Upgrade(
                PlasticBinaryReader srcReader,
                long srcLength,
                PlasticBinaryWriter dstWriter)
            {
                if (srcReader.Position >= srcLength)
                    return;

                string localUserName = srcReader.ReadString();
                string administratorEmail = srcReader.ReadString();
                string serverUserName = srcReader.ReadString();

                string machineName = srcReader.ReadString();
                string connectionName = srcReader.ReadString();

                dstWriter.WriteString(localUserName);
                dstWriter.WriteString(administratorEmail);
                dstWriter.WriteString(serverUserName);

                dstWriter.WriteString(machineName);
                dstWriter.WriteString(connectionName);

                // Guid.ToByteArray always returns 16 bytes, which matches the fixed-length field
                // that FromVersion3To4 reads back with ReadBytes(16).
                dstWriter.WriteBytes(Guid.Empty.ToByteArray());
            }
        }

        /// <summary>
        /// Drops the administrator email and keeps the other strings and the identifier in the same
        /// order.
        /// </summary>
        sealed class FromVersion3To4 : UpgradeFile.IUpgradeVersion, UpgradeLockedStorageFile.IUpgradeContent
        {
            public short BaseVersion { get { return 3; } }
            public short TargetVersion { get { return 4; } }

            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath, string upgradeTmpPath, IActiveAlertTopic metadataAlertTopic)
            {
                UpgradeLockedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    this.BaseVersion,
                    this.TargetVersion,
                    this,
                    metadataAlertTopic);
            }

            void UpgradeLockedStorageFile.IUpgradeContent.Upgrade(
                PlasticBinaryReader srcReader,
                long srcLength,
                PlasticBinaryWriter dstWriter)
            {
                if (srcReader.Position >= srcLength)
                    return;

                string localUserName = srcReader.ReadString();
                // The administrator email is read only to move the reader past it, and it is not
                // written to version 4.
                srcReader.ReadString();
                string serverUserName = srcReader.ReadString();

                string machineName = srcReader.ReadString();
                string connectionName = srcReader.ReadString();

                // The identifier has no length prefix, so exactly 16 bytes are read, matching what
                // FromVersion2To3 appended.
                byte[] serverId = srcReader.ReadBytes(16);

                // The output matches the version 3 layout without its second string: local user,
                // server user, machine, connection, then the identifier.
                dstWriter.WriteString(localUserName);
                dstWriter.WriteString(serverUserName);

                dstWriter.WriteString(machineName);
                dstWriter.WriteString(connectionName);

                dstWriter.WriteBytes(serverId);
            }
        }
    }
}
