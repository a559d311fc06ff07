/*
 * Sends an array of MarkerInfo objects. Each marker is written through a SerializedObjectManager
 * that gathers SEIDs into a shared dictionary, and that SEID table is written after all the
 * markers. On read, the markers are read first, the SEID table next, and then each marker's Owner
 * is resolved against that table, so the table must follow the markers in the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class MarkerInfoListResponseMessage : INetworkMessage
    {
        public byte Version;
        public MarkerInfo[] MarkerInfoList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializeMarkerInfoArray(MarkerInfoList, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            MarkerInfoList = DeserializeMarkerInfoArray(reader);
        }

        /// <summary>
        /// Public and static so other code can write a marker array without a message object. It
        /// pairs with DeserializeMarkerInfoArray.
        /// </summary>
        public static void SerializeMarkerInfoArray(
            MarkerInfo[] mkInfos, PlasticBinaryWriter writer)
        {
            // Null and empty arrays both become count 0 with no SEID table, matching the reader,
            // which returns before looking for a table.
            if (mkInfos == null || mkInfos.Length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(mkInfos.Length);

            // This dictionary starts empty, is filled by the serializer as markers are written,
            // and is emitted afterwards as the SEID index table.
            Dictionary<SEID, System.Int16> cacheForward =
                new Dictionary<SEID, short>();

            SerializedObjectManager serializer = new SerializedObjectManager(
                cacheForward, true, true);

            foreach (MarkerInfo mkInfo in mkInfos)
            {
                serializer.SerializeMarkerInfo(mkInfo, writer);
            }

            // The table is written only after every marker, which is why the reader can resolve
            // owners only once all markers are read.
            SerializeSeids.SerializeSeidIndexCache(cacheForward, writer);
        }

        /// <summary>
        /// Reads the layout written by SerializeMarkerInfoArray and returns a new array. A count of
        /// 0 gives an empty array, and a negative count throws InvalidDataException.
        /// </summary>
        public static MarkerInfo[] DeserializeMarkerInfoArray(
            PlasticBinaryReader reader)
        {
            int arraySize = reader.ReadInt32();

            if (arraySize < 0)
                throw new InvalidDataException(string.Format(
                    "Invalid marker count {0}.", arraySize));

            // No SEID table follows a zero count, so returning here keeps the stream aligned.
            if (arraySize == 0)
                return new MarkerInfo[0];

            List<MarkerInfo> markers = new List<MarkerInfo>();

            SerializedObjectManager deserializer =
                new SerializedObjectManager(
                    new Dictionary<SEID, Int16>(), true, true);

            for (int i = 0; i < arraySize; i++)
            {
                // The "as" cast yields null for a result that is not a MarkerInfo. Such entries
                // stay in the array and are skipped when owners are resolved.
                markers.Add(deserializer.DeserializeMarkerInfo(reader)
                    as MarkerInfo);
            }

            MarkerInfo[] result = markers.ToArray();

            // This table sits after the last marker in the stream and is read only once every
            // marker has been read.
            SEID[] seidIndexCache =
                SerializeSeids.DeserializeSeidArray(reader);

            foreach (MarkerInfo mkInfo in result)
            {
                // Null entries left by the cast are skipped, so resolution never dereferences
                // them.
                if (mkInfo == null)
                    continue;

                mkInfo.Owner = SerializeSeids.ResolveSeidField(
                    mkInfo.Owner, seidIndexCache);
            }

            return result;
        }
    }
}
