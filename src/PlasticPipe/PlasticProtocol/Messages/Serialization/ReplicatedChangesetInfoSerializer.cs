/*
 * Round-trips one ReplicatedChangesetInfo: a SerializedObjectManager writes the ChangesetInfo
 * fields, then the ParentGUID follows, then a SEID table built during that same call. Each call
 * creates its own SEID dictionary, so the table goes with this one changeset, and the reader
 * resolves Owner against it right after reading it. For a null changeset nothing follows the
 * manager's output, and the reader stops at the same point when the manager gives back no
 * ChangesetInfo.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public class ReplicatedChangesetInfoSerializer
    {
        public static void Serialize(
            PlasticBinaryWriter writer,
            ReplicatedChangesetInfo replCsetInfo)
        {
            // Given to the manager as its indexer and written out after the GUID; it is not shared
            // between calls.
            Dictionary<SEID, short> seidsCache = new Dictionary<SEID, short>();
            SerializedObjectManager man = new SerializedObjectManager(
                seidsCache, // indexer
                true, // bUseEnumSerializationInt
                true); // bUse16BitsForObjectType

            man.SerializeChangesetInfo(replCsetInfo, writer);

            if (replCsetInfo == null)
                return;

            SerializedObjectManager.SerializeGUID(replCsetInfo.ParentGUID, writer);

            SerializeSeids.SerializeSeidIndexCache(seidsCache, writer);
        }

        public static ReplicatedChangesetInfo Deserialize(PlasticBinaryReader reader)
        {
            SerializedObjectManager man = new SerializedObjectManager(
                null, // indexer
                true, // bUseEnumSerializationInt
                true); // bUse16BitsForObjectType

            ChangesetInfo changesetInfo = man.DeserializeChangesetInfo(reader) as ChangesetInfo;

            if (changesetInfo == null)
                return null;

            ReplicatedChangesetInfo result = new ReplicatedChangesetInfo();
            result.Comment = changesetInfo.Comment;
            result.Id = changesetInfo.Id;
            result.Owner = changesetInfo.Owner;
            result.RepId = changesetInfo.RepId;
            result.UtcTimeStamp = changesetInfo.UtcTimeStamp;

            result.GUID = changesetInfo.GUID;
            result.ChangesetId = changesetInfo.ChangesetId;
            result.BranchId = changesetInfo.BranchId;
            result.RootRevId = changesetInfo.RootRevId;
            result.ParentId = changesetInfo.ParentId;
            result.bIsComplete = changesetInfo.bIsComplete;

            result.ParentGUID = SerializedObjectManager.DeserializeGUID(reader);

            SEID[] seids = SerializeSeids.DeserializeSeidArray(reader);

            // Owner holds the value decoded by the manager until it is resolved here against the
            // SEID array read just above.
            result.Owner = SerializeSeids.ResolveSeidField(result.Owner, seids);

            return result;
        }
    }
}
