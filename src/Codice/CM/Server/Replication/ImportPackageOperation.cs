/*
 * Runs the import of a replication package file into a repository as a ReplicationOperation,
 * handing all work to a Pusher built in the constructor. Execute pushes the package and marks the
 * operation finished. Status, cancellation, operation info and the pushed revision and file lists
 * come from the pusher. SetData writes incoming data packets to the blob store, passing the pusher
 * along.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

using Codice.CM.Data;

using Codice.CM.Server.PerfCounters;

namespace Codice.CM.Server.Replication
{
    public class ImportPackageOperation : ReplicationOperation
    {
        public ImportPackageOperation(
            uint orgId,
            RepId repId,
            string packageFile,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            TimeSpan timespan,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            mRepId = repId;
            // This virtual call runs in the constructor, so an override executes before the
            // derived constructor body and cannot rely on fields that body sets.
            mPusher = GetPusher(
                orgId,
                repId,
                packageFile,
                translationMode,
                translationTable,
                timespan,
                trId,
                user,
                clientMachine);
        }

        public override ReplicationOperationBasicInfo GetReplicationOperationInfo()
        {
            return mPusher.ReplicationOperationBasicInfo;
        }

        public override RepId GetOperationRepId()
        {
            return mRepId;
        }

        protected virtual Pusher GetPusher(
            uint orgId,
            RepId repId,
            string packageFile,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            TimeSpan timespan,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            return new Pusher(
                orgId,
                repId,
                packageFile,
                translationMode,
                translationTable,
                timespan,
                trId,
                user,
                clientMachine
                );
        }

        internal override void Execute()
        {
            mPusher.Push();

            // If Push throws, this line is skipped and IsFinished stays false.
            SetAsFinished();
        }

        protected override ReplicationStatus DoGetStatus()
        {
            return mPusher.GetStatus();
        }

        internal override void Cancel()
        {
            // Requests cancellation, then waits for the pusher to stop.
            mPusher.Cancel();

            mPusher.WaitForCancel();
        }

        internal List<RevisionInfo> GetPushedFileRevisions()
        {
            return mPusher.GetSrcFileRevisions();
        }

        internal void SetData(uint orgId, RepId repId, DataPacket packet, bool bCheckDataExists)
        {
            // The elapsed milliseconds since t1 are recorded in the blob write performance
            // counter.
            int t1 = System.Environment.TickCount;
            DataStoreFactory.GetBlobStore().InsertDataPacket(orgId, repId, packet, mPusher, bCheckDataExists);
            BlobPerformance.Counter.LogWriteTime(t1);
        }

        internal List<Codice.CM.Common.Replication.PushedFile> GetPushedFiles()
        {
            return mPusher.GetPushedFiles();
        }

        Pusher mPusher;
        RepId mRepId;
    }
}
