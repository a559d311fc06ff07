/*
 * Carries a list of labels with their branch over PlasticBinaryWriter/Reader. Serialize lets a
 * SerializedObjectManager write each label while collecting owners into an index table, adds the
 * label GUID, branch id and branch name, and writes the table last. Deserialize reads in the same
 * order and resolves owners after the table.
 */
using System.Collections;
using System.Collections.Generic;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// The labels a query returns, each with the branch of its changeset. Written as
    /// an Int32 count (-1 for null), each label with its owner as an index and its
    /// branch id and name, then the table of owners.
    /// </summary>
    public class MarkerExtendedInfoArray : SerializationBase
    {
        public MarkerExtendedInfoArray(IList data)
        {
            mData = data;
        }

        public IList Data
        {
            get { return mData; }
        }

        public override void Serialize(PlasticBinaryWriter writer)
        {
            if (mData == null)
            {
                writer.WriteInt32(NULL_LIST);
                return;
            }

            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidIndex, true, true);

            writer.WriteInt32(mData.Count);

            foreach (MarkerExtendedInfo markerInfo in mData)
            {
                // Null entries go through the manager too; the GUID and branch fields are written
                // only for non-null ones, matching the skip in Deserialize.
                manager.SerializeMarkerInfo(markerInfo, writer);

                if (markerInfo == null)
                    continue;

                // The GUID is written here after the label info, and Deserialize reads it from the
                // stream rather than copying it from the read MarkerInfo.
                SerializedObjectManager.SerializeGUID(markerInfo.GUID, writer);
                writer.WriteInt64(markerInfo.BranchId);
                writer.WriteString(markerInfo.BranchName ?? string.Empty);
            }

            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);
        }

        public override void Deserialize(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            if (count == NULL_LIST)
            {
                mData = null;
                return;
            }

            SerializedObjectManager manager = new SerializedObjectManager(
                new Dictionary<SEID, short>(), true, true);

            List<MarkerExtendedInfo> result = new List<MarkerExtendedInfo>(count);

            for (int i = 0; i < count; i++)
            {
                // Anything not returned as a MarkerInfo is kept as null, so the list keeps its
                // length and order.
                MarkerInfo markerInfo = manager.DeserializeMarkerInfo(reader) as MarkerInfo;

                if (markerInfo == null)
                {
                    result.Add(null);
                    continue;
                }

                MarkerExtendedInfo extendedInfo = new MarkerExtendedInfo();
                SerializedObjectManager.CopyRepObject(markerInfo, extendedInfo);
                extendedInfo.Changeset = markerInfo.Changeset;
                extendedInfo.Name = markerInfo.Name;
                // Order must match Serialize: GUID, then branch id, then branch name.
                extendedInfo.GUID = SerializedObjectManager.DeserializeGUID(reader);
                extendedInfo.BranchId = reader.ReadInt64();
                extendedInfo.BranchName = reader.ReadString();
                result.Add(extendedInfo);
            }

            // The owner table follows all entries, so owners can only be resolved after this loop.
            SEID[] owners = SerializeSeids.DeserializeSeidArray(reader);

            foreach (MarkerExtendedInfo markerInfo in result)
            {
                if (markerInfo == null)
                    continue;

                markerInfo.Owner = SerializeSeids.ResolveSeidField(markerInfo.Owner, owners);
            }

            mData = result;
        }

        IList mData;

        const int NULL_LIST = -1;
    }
}
