/*
 * Writes a received data packet into the local blob store of one organization and repository,
 * using the given translator for object ids. The packet is set to fail on undecrypted data, and
 * the transaction is registered as pending before the insert.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using Codice.CM.Data;

namespace Codice.CM.Server.Replication.Data
{
    //Server for receiver: do update on local Plastic SCM server
    internal class LocalDataWriter : IReplicationDataWriter
    {
        private readonly uint mOrgId;
        private readonly RepId mRepId;
        private readonly Guid mTrId;
        private readonly IObjectTranslator mObjTranslator;

        internal LocalDataWriter(
            uint orgId,
            RepId repId,
            IObjectTranslator objTranslator,
            Guid trId)
        {
            mRepId = repId;
            mOrgId = orgId;
            mObjTranslator = objTranslator;
            mTrId = trId;
        }

        /// <summary>
        /// A null packet is ignored and nothing is written.
        /// </summary>
        public void WriteObjectsData(
            DataPacket packet)
        {
            if (packet == null)
            {
                return;
            }

            // Set before inserting, so data that was not decrypted makes the insert fail.
            packet.EnableFailOnNotDecryptedData();

            int currentTick = Environment.TickCount;
            Datalayer.RegisterTransactionPendingToFinish(mTrId);
            DataStoreFactory.GetBlobStore().InsertDataPacket(
                mOrgId, mRepId, packet, mObjTranslator, false);
            // The measured time starts before the transaction registration, so it includes that
            // step as well as the insert.
            PerfCounters.BlobPerformance.Counter.LogWriteTime(currentTick);
        }
    }
}
