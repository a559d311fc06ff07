/*
 * Round-trips a list of RevisionInfo through PlasticBinaryWriter and PlasticBinaryReader.
 * Serialize hands each revision to a SerializedObjectManager that fills a SEID-to-short
 * dictionary, then writes that dictionary after all revisions. Deserialize reads the revisions
 * first, then the owner table, and only then replaces each Owner through ResolveSeidField. Owners
 * are therefore usable only once the whole stream is read. Both directions take the guid and hash
 * options from the constructor, not from the stream.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Writes and reads a list of revisions: an Int32 count (-1 for null), each
    /// revision with its owner as an index, then the table of owners.
    /// </summary>
    public class RevisionInfoArray : SerializationBase
    {
        public RevisionInfoArray(
            List<RevisionInfo> data,
            bool bIncludeGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions)
        {
            mData = data;
            mbIncludeGuids = bIncludeGuids;
            mHashInfoSerializationOptions = hashInfoSerializationOptions;
        }

        public List<RevisionInfo> Data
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

            // The manager fills this while revisions are written, so the owner table can only be
            // written after the loop.
            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidIndex, true, true);

            writer.WriteInt32(mData.Count);

            foreach (RevisionInfo revInfo in mData)
            {
                manager.SerializeRevisionInfo(
                    revInfo, mbIncludeGuids, mHashInfoSerializationOptions, writer);
            }

            // The owner table goes last; Deserialize reads it after the revisions and relies on
            // that order.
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

            // A fresh dictionary is used here; owners are resolved from the table read at the end,
            // not from this one.
            SerializedObjectManager manager = new SerializedObjectManager(
                new Dictionary<SEID, short>(), true, true);

            mData = new List<RevisionInfo>(count);

            for (int i = 0; i < count; i++)
            {
                mData.Add(manager.DeserializeRevisionInfo(
                    mbIncludeGuids, mHashInfoSerializationOptions, reader));
            }

            SEID[] owners = SerializeSeids.DeserializeSeidArray(reader);

            // Resolution needs the complete owners array, so it runs as a second pass over the
            // list.
            foreach (RevisionInfo revInfo in mData)
            {
                // A null entry has no owner to resolve.
                if (revInfo == null)
                    continue;

                revInfo.Owner = SerializeSeids.ResolveSeidField(revInfo.Owner, owners);
            }
        }

        List<RevisionInfo> mData;
        readonly bool mbIncludeGuids;
        readonly SerializeHashInfo.Options mHashInfoSerializationOptions;

        /// <summary>
        /// This sentinel tells a null list from an empty one, which is written as 0.
        /// </summary>
        const int NULL_LIST = -1;
    }
}
