/*
 * Operations on a replication transaction identified by a Guid: commit, rollback, status, cancel,
 * finish and after-trigger. It also covers moving a big package in pieces by offset, importing a
 * package, setting object data, and the connection, encryption and certificate setup for a server.
 * The Try methods report through a bool or a returned object.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using PlasticPipe.Certificates;

namespace Codice.CM.Interfaces
{
    public interface IForwardHandler
    {
        /// <summary>
        /// Commit and rollback each take only the transaction Guid.
        /// </summary>
        bool TryRepCommitTransaction(
            Guid trId);

        bool TryRepRollbackTransaction(
            Guid trId);

        ReplicationStatus TryGetStatus(
            Guid trId,
            ReplicationStatus.RequestSource source);

        bool TryCancel(
            Guid trId);

        /// <summary>
        /// Reads size bytes at offset; TrySendBigPackage writes a block at an offset, so a package
        /// travels in several calls.
        /// </summary>
        byte[] TryGetBigPackage(
            Guid trId,
            long offset,
            int size);

        bool TrySendBigPackage(
            Guid trId,
            long offset,
            byte[] data);

        /// <summary>
        /// Takes a SEID translation mode and table along with a long timespan.
        /// </summary>
        bool TryImportPackage(
            RepId repId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan);

        bool TryFinish(
            Guid tr);

        bool TryReplicationSetObjectData(
            Guid tr,
            RepId repId,
            DataPacket data,
            bool bCheckDataExists);

        /// <summary>
        /// These setup calls take a server name or a certificate and return nothing.
        /// </summary>
        void ContactServer(
            string server);

        void SetServerEncryption(
            string server,
            EnumCompressionType encryption,
            string password);

        void InstallServerCertificate(
            PlasticCertInfo cert,
            bool addToStore);

        bool TryExecuteAfterTrigger(
            Guid triggerTrId);

        /// <summary>
        /// Looks a changeset up by its number within a repository.
        /// </summary>
        ChangesetInfo TryGetChangesetInfo(
            RepId repId,
            long csNumber);
    }
}
