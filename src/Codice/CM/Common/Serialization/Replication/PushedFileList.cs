/*
 * Writes and reads a list of pushed files, each a destination revision id paired with source
 * revision info. Serialize writes the count and then each entry, while the SerializedObjectManager
 * collects the SEIDs it meets into an index cache. That cache is written after all entries.
 * Deserialize reads the entries in the same order, then reads the SEID array and resolves each
 * entry's owner against it.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Replication;
using Codice.Utils;

namespace Codice.CM.Common.Serialization.Replication
{
    public class PushedFileList : SerializationBase
    {
        public PushedFileList(IList<PushedFile> data)
        {
            mData = data;
        }

        public IList<PushedFile> Data { get { return mData; } }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // A null or empty list writes only the count 0 and no SEID table; Deserialize returns
            // right after reading 0, so the two sides agree.
            if (mData == null || mData.Count == 0)
            {
                bw.WriteInt32(0);
                return;
            }

            // TickCount is used only to log elapsed milliseconds.
            int start = Environment.TickCount;

            bw.WriteInt32(Data.Count);
            // Filled by the manager with each SEID met while writing revision infos, mapped to a
            // short index.
            Dictionary<SEID, short> serializedSeidIndexCache = new Dictionary<SEID, short>();
            var som = new SerializedObjectManager(serializedSeidIndexCache, true, true);

            foreach (PushedFile blob in Data)
            {
                bw.WriteInt64(blob.DstRevId);

                som.SerializeRevisionInfo(
                    blob.SrcRevInfo,
                    false, /*winfo*/
                    SerializeHashInfo.Options.None,
                    bw);
            }

            // Written last because the cache is only complete after every entry; the reader also
            // expects it after all entries.
            SerializeSeids.SerializeSeidIndexCache(serializedSeidIndexCache, bw);

            mLog.InfoFormat(
                "PushedFileRevisionInfoArray[{0}] serialized in {1} ms.",
                mData.Count, Environment.TickCount - start);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A null reader yields an empty list instead of throwing.
            if (br == null)
            {
                mData = new List<PushedFile>();
                return;
            }

            int start = Environment.TickCount;
            int count = br.ReadInt32();
            // A negative count means corrupt input and is rejected before anything is allocated.
            if (count < 0)
                throw new InvalidDataException("Invalid pushed file count: " + count);
            mData = new List<PushedFile>();

            if (count == 0)
                return;

            // No cache is passed on the read side; owners are resolved afterwards against the SEID
            // array that follows the entries.
            var som = new SerializedObjectManager(null, true, true);

            for (int i = 0; i < count; i++)
            {
                PushedFile blob = new PushedFile();

                blob.DstRevId = br.ReadInt64();

                blob.SrcRevInfo = som.DeserializeRevisionInfo(
                    false, /*winfo*/
                    SerializeHashInfo.Options.None,
                    br);

                mData.Add(blob);
            }

            SEID[] serverSeids = SerializeSeids.DeserializeSeidArray(br);
            foreach (var item in mData)
            {
                if (item == null)
                    continue;

                // Each owner read from the stream is replaced with the value resolved through the
                // server SEID array.
                item.SrcRevInfo.Owner = SerializeSeids.ResolveSeidField(item.SrcRevInfo.Owner, serverSeids);
            }

            mLog.InfoFormat(
                "PushedFileRevisionInfoArray[{0}] deserialized in {1} ms.",
                mData.Count, Environment.TickCount - start);
        }

        IList<PushedFile> mData;
    }
}
