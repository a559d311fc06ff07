/*
 * Controls one replication package. CreatePackage builds it under a transaction id, GetPackage
 * reads it in chunks by offset and size, and Cancel, WaitForCancel and DisposeReplicator end the
 * work.
 */
using System;

using Codice.CM.Common.Replication;

namespace Codice.CM.Data
{
    public interface IReplicator
    {
        bool IsLastSegment();

        ReplicationStatus GetStatus();

        void Cancel();

        void WaitForCancel();

        void CreatePackage(Guid trId);

        byte[] GetPackage(long offset, int size);

        string GetPackageFile();

        void DisposeReplicator();
    }
}
