/*
 * Collects the objects a clone will replicate, keyed by object id. It also keeps track of which
 * ids still lack a GUID and which ACL ids are referenced. Fetch steps call Add as they go. At the
 * end the cloner passes every GUID table entry to RegisterReplicatedObjectIfNeeded, then calls
 * CheckGuidsIntegrity before the objects are serialized.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal class ReplicatedObjects
    {
        /// <summary>
        /// Returns a new list, so callers cannot change the dictionary through it.
        /// </summary>
        internal List<ReplicatedObjectInfoPusher> Objects
        {
            get
            {
                return new List<ReplicatedObjectInfoPusher>(mReplicatedObjects.Values);
            }
        }

        internal List<long> AclIds
        {
            get
            {
                return new List<long>(mAclIds.Keys);
            }
        }

        /// <summary>
        /// The first object registered for an id wins, and later ones with the same id are ignored.
        /// An empty GUID puts the id on the to-resolve list. An aclId of -1 means no ACL; any other
        /// value is recorded once, because the dictionary is used as a set.
        /// </summary>
        internal void Add(ReplicatedObjectInfoPusher replicated)
        {
            if (mReplicatedObjects.ContainsKey(replicated.ObjectId))
                return;

            mReplicatedObjects.Add(replicated.ObjectId, replicated);

            if (replicated.GUID == Guid.Empty)
                mGuidsToResolve.Add(replicated.ObjectId, null);

            if (replicated.aclId == -1)
                return;

            mAclIds[replicated.aclId] = null;
        }

        /// <summary>
        /// Fails on the first id still waiting for a GUID, then on any GUID held by two objects.
        /// For example, objects 5 and 9 both carrying GUID g stop the replica with a message naming
        /// both ids.
        /// </summary>
        internal void CheckGuidsIntegrity()
        {
            if (mGuidsToResolve.Count != 0)
            {
                string message = string.Format(
                    "Replica couldn't resolve a GUID for the object objid:{0} and will be stopped. ",
                    new List<long>(mGuidsToResolve.Keys)[0]);
                mLog.Fatal(message);
                throw new Exception(message);
            }

            Dictionary<Guid, ReplicatedObjectInfoPusher> mCheckedGuids =
                new Dictionary<Guid, ReplicatedObjectInfoPusher>();
            foreach (ReplicatedObjectInfoPusher ri in mReplicatedObjects.Values)
            {
                if (mCheckedGuids.ContainsKey(ri.GUID))
                {
                    string message = string.Format(
                        "Replica has found a duplicated GUID and will be stopped. ObjId {0} and ObjId {1} have the same GUID {2}. Aborting",
                        ri.ObjectId, mCheckedGuids[ri.GUID].ObjectId, ri.GUID);

                    mLog.Fatal(message);
                    throw new Exception(message);
                }
                mCheckedGuids.Add(ri.GUID, ri);
            }
        }

        /// <summary>
        /// There are three cases. A known id with its GUID already set is left alone. A known id
        /// still waiting for a GUID receives this one. An unknown id becomes a reference entry with
        /// no SEID or ACL. Reference entries bypass Add, so their ACL is never recorded.
        /// </summary>
        internal void RegisterReplicatedObjectIfNeeded(RepId repId, long id, Guid guid)
        {
            if (mReplicatedObjects.ContainsKey(id)
                    && !mGuidsToResolve.ContainsKey(id))
                return;

            if (mGuidsToResolve.ContainsKey(id))
            {
                SetGuidForReplicatedObject(id, guid);
                return;
            }

            ReplicatedObjectInfoPusher newRi = new ReplicatedObjectInfoPusher();
            newRi.ObjectId = id;
            newRi.GUID = guid;
            newRi.seidId = -1;
            newRi.aclId = -1;
            newRi.bIsReference = true;

            mReplicatedObjects.Add(newRi.ObjectId, newRi);
        }

        /// <summary>
        /// The updated entry is written back into the dictionary before the id leaves the pending
        /// list.
        /// </summary>
        void SetGuidForReplicatedObject(long id, Guid guid)
        {
            ReplicatedObjectInfoPusher rboRepObject = mReplicatedObjects[id];
            rboRepObject.GUID = guid;

            mReplicatedObjects[id] = rboRepObject;

            mGuidsToResolve.Remove(id);
        }

        internal Dictionary<long, ReplicatedObjectInfoPusher> mReplicatedObjects =
            new Dictionary<long, ReplicatedObjectInfoPusher>();

        readonly Dictionary<long, object> mGuidsToResolve =
            new Dictionary<long, object>();

        readonly Dictionary<long, object> mAclIds =
            new Dictionary<long, object>();

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
