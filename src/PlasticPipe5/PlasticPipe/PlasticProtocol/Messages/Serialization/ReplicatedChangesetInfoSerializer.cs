/*
 * Writes one replicated changeset as three parts: the common changeset record, then its parent
 * GUID, then the owner identity table that was handed to the object manager while the record was
 * written. A fresh SerializedObjectManager and table are built on each call, so the table written
 * here belongs to this changeset alone. Deserialize reads the same three parts and copies the
 * common fields into a ReplicatedChangesetInfo. It then replaces the Owner read from the record
 * with the matching entry from the identity array that follows the GUID.
 */
using System.Collections;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public class ReplicatedChangesetInfoSerializer
    {
        public static void Serialize(
            PlasticBinaryWriter writer,
            ReplicatedChangesetInfo replCsetInfo)
        {
            Hashtable idForSEIDTable = new Hashtable();
            SerializedObjectManager objectManager = new SerializedObjectManager(
                idForSEIDTable, true, true);

            objectManager.SerializeChangesetInfo(replCsetInfo, writer);

            // A null changeset still has its record written above, but no GUID or table follows
            // it. Deserialize does the same by returning as soon as the record comes back null,
            // without reading further.
            if (replCsetInfo == null)
                return;

            SerializedObjectManager.SerializeGUID(
                replCsetInfo.ParentGUID, writer);

            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(idForSEIDTable, writer);
        }

        public static ReplicatedChangesetInfo Deserialize(PlasticBinaryReader reader)
        {
            SerializedObjectManager objectManager = 
                new SerializedObjectManager(null, true, true);

            ChangesetInfo tmpResult =
                objectManager.DeserializeChangesetInfo(reader) as ChangesetInfo;

            if (tmpResult == null)
                return null;

            ReplicatedChangesetInfo result = new ReplicatedChangesetInfo();

            result.Comment = tmpResult.Comment;
            result.Id = tmpResult.Id;
            result.Owner = tmpResult.Owner;
            result.RepId = tmpResult.RepId;
            result.UtcTimeStamp = tmpResult.UtcTimeStamp;
            result.GUID = tmpResult.GUID;
            result.ChangesetId = tmpResult.ChangesetId;
            result.BranchId = tmpResult.BranchId;
            result.RootRevId = tmpResult.RootRevId;
            result.ParentId = tmpResult.ParentId;
            result.bIsComplete = tmpResult.bIsComplete;

            result.ParentGUID = SerializedObjectManager.DeserializeGUID(reader);

            SerializationHelper helper = new SerializationHelper();
            SEID[] users = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);
            result.Owner = helper.ResolveSEIDField(result.Owner, users);

            return result;
        }
    }
}
